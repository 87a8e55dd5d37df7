namespace Dorveren.LN.WebClient.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Log library.
    /// </summary>
    class NamespaceDoc
    {
    }
}
