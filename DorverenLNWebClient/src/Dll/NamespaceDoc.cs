namespace Dorveren.LN.WebClient.Dll
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Dll library.
    /// </summary>
    class NamespaceDoc
    {
    }
}
