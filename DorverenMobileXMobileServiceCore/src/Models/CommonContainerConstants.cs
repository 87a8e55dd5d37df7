namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// Container and method names that ContainerRequestMethod attributes tag model methods with.
    /// </summary>
    public static class CommonContainerConstants
    {
        public const string CALL = "Call";
        public const string CREATE_CALL = "CreateCall";
        public const string SAVE_CALL = "SaveCall";
        public const string ABORT_CALL_MODEL = "AbortCallModel";
    }
}
