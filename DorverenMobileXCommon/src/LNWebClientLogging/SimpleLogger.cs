/*
 * Forwards debug, info and error messages to the static Logger, dropping each message whose level
 * falls below the owning manager's current Level.
 */
using Dorveren.LN.WebClient.Log;
using System;

namespace Dorveren.MobileX.Common.LNWebClientLogging
{
    public class SimpleLogger<T> : ILogger
    {
        private SimpleLogManager _logManager;

        /// <summary>
        /// Read on every call rather than copied, so a later change to the manager's Level also
        /// applies to loggers already handed out.
        /// </summary>
        private LoggingLevel m_level { get => _logManager.Level; }

        public SimpleLogger(SimpleLogManager logManager)
        {
            _logManager = logManager;
        }

        public void Debug(string message)
        {
            // The message passes when the configured Level compares less than or equal to
            // LoggingLevel.Debug; the same test gates every method and flag below.
            if (this.m_level <= LoggingLevel.Debug)
            {
                Logger.Debug(message);
            }
        }

        public void Info(string message)
        {
            if (this.m_level <= LoggingLevel.Info)
            {
                Logger.Info(message);
            }
        }

        public void Error(string message)
        {
            if (this.m_level <= LoggingLevel.Error)
            {
                Logger.Error(message);
            }
        }

        public void Error(string message, Exception exception)
        {
            if (this.m_level <= LoggingLevel.Error)
            {
                // The message and the exception are written as two separate entries.
                Logger.Error(message);
                Logger.Error(exception);
            }
        }

        public bool IsDebugEnabled
        {
            get
            {
                return this.m_level <= LoggingLevel.Debug;
            }
        }

        public bool IsInfoEnabled
        {
            get
            {
                return this.m_level <= LoggingLevel.Info;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                return this.m_level <= LoggingLevel.Error;
            }
        }
    }
}
