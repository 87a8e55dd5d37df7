namespace TinyIoC
{
    /// <summary>
    /// Defines what action to take when attempting to register a duplicate implementation
    /// </summary>
    public enum DuplicateImplementationActions
    {
        /// <summary>
        /// Register the implementation as a singleton
        /// </summary>
        RegisterSingle,

        /// <summary>
        /// Register the implementation as multi-instance
        /// </summary>
        RegisterMultiple,

        /// <summary>
        /// Throw an exception
        /// </summary>
        Fail
    }
}
