/*
 * A logging sink that discards every message and exception and reports each level as disabled.
 */
namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Dummy implementation of <see cref="ILogger"/>.
    /// </summary>
    class NullLogger : ILogger
    {
        #region ILogger Members

        public void Debug(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }

        /// <summary>
        /// All three flags are false, so code that checks them before logging skips the work of
        /// building its messages.
        /// </summary>
        public bool IsDebugEnabled
        {
            get { return false; }
        }

        public bool IsInfoEnabled
        {
            get { return false; }
        }

        public bool IsErrorEnabled
        {
            get { return false; }
        }

        #endregion
    }
}
