/*
 * Hands out loggers that all read this manager's shared Level, so one setting filters every
 * logger.
 */
using Dorveren.LN.WebClient.Log;

namespace Dorveren.MobileX.Common.LNWebClientLogging
{
    public class SimpleLogManager : ILogManager
    {
        public LoggingLevel Level { get; set; }

        public ILogger GetLogger<T>()
        {
            return new SimpleLogger<T>(this);
        }
    }
}
