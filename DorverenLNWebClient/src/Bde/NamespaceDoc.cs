namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// This class contains the documentation of the Namespace of the Bde library.
    /// </summary>
    class NamespaceDoc
    {
    }
}
