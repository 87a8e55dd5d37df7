/*
 * Severity class of a connection error; None, value zero, means no error.
 */
namespace Dorveren.MobileX.Common.LnConnection
{
    public enum LnWebConnectionErrorLevel
    {
        None,
        FunctionalError,
        LnError,
        LnInitializationError,
        SystemError
    }
}
