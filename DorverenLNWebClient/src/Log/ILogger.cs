using System;

namespace Dorveren.LN.WebClient.Log
{
    /// <summary>
    /// Generic logger class
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log debug texts
        /// </summary>    
        /// <param name="message">message</param>
        void Debug(string message);

        /// <summary>
        /// Log info texts
        /// </summary>
        /// <param name="message">message</param>
        void Info(string message);

        /// <summary>
        /// Log error texts
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="exception">exception</param>
        void Error(string message, Exception exception = null);
        
        /// <summary>
        /// Checks, if debug level is enabled
        /// </summary>
        bool IsDebugEnabled { get; }

        /// <summary>
        /// Checks, if info level is enabled
        /// </summary>
        bool IsInfoEnabled { get; }

        /// <summary>
        /// Checks, if error level is enabled
        /// </summary>
        bool IsErrorEnabled { get; }


    }
}
