namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Factory class that returns instances of the ILogManager interface.
    /// </summary>
    public static class LogManagerFactory
    {
        public static ILogManager LogManager
        {
            get
            {
                return m_logManager;
            }
            set
            {
                m_logManager = value;
            }
        }

        /// <summary>
        /// Starts as a no-op manager so logging works before anything is configured. Setting null
        /// is not guarded.
        /// </summary>
        private static ILogManager m_logManager = new NullLogManager();
    }
}
