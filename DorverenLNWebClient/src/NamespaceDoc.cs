namespace Dorveren.LN.WebClient
{
    // This class simply exists to document the root namespace of
    // the library, to keep StyleCop/FxCop happy, and makes it
    // easier to see where the root namespace is defined.
    internal class NamespaceDoc
    {
    }
}
