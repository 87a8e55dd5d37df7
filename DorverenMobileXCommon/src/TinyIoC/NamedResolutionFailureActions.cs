namespace TinyIoC
{
    /// <summary>
    /// Defines what action to take when attempting to resolve a type by name
    /// </summary>
    public enum NamedResolutionFailureActions
    {
        /// <summary>
        /// Attempt to resolve it as an unnamed type
        /// </summary>
        AttemptUnnamedResolution,

        /// <summary>
        /// Throw an exception
        /// </summary>
        Fail
    }
}
