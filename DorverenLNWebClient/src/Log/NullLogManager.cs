namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Factory class that returns instances of the NullLogManager class.
    /// </summary>
    class NullLogManager : ILogManager
    {
        public ILogger GetLogger<T>()
        {
            return new NullLogger();
        }
    }
}
