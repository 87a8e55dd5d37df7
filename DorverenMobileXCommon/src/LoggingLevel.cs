/*
 * Log verbosity from Error to Debug, with Unknown last.
 */
namespace Dorveren.MobileX.Common
{
    public enum LoggingLevel
    {
        Error,
        Info,
        Debug,
        Unknown
    }
}
