namespace Dorveren.LN.WebClient.Log
{
    /// <summary>
    /// Possible LoggingLevels of Log
    /// </summary>
    public enum LoggingLevel
    {
        /// <summary>
        /// Debug Level
        /// </summary>
        DEBUG,

        /// <summary>
        /// Info Level
        /// </summary>
        INFO,

        /// <summary>
        /// Error Level
        /// </summary>
        ERROR,

        /// <summary>
        /// Logger will not log anything
        /// </summary>
        OFF
    }
}
