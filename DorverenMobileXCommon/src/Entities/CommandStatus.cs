/*
 * Status flag with three values; Complete is zero and so the default.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum CommandStatus
    {
        Complete,
        Edit,
        Lock
    }
}
