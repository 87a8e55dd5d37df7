namespace TinyIoC
{
    /// <summary>
    /// Defines what action to take when attempting to resolve an unregistered type that is not a concrete class
    /// </summary>
    public enum UnregisteredResolutionActions
    {
        /// <summary>
        /// Attempt to resolve type
        /// </summary>
        AttemptResolve,

        /// <summary>
        /// Fail resolution (will return null)
        /// </summary>
        Fail,

        /// <summary>
        /// Attempt to resolve, but only if the type is generic
        /// 
        /// Used internally by ResolveAll
        /// </summary>
        GenericsOnly
    }
}
