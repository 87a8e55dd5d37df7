namespace Dorveren.MobileX.Common.Droid
{
    /// <summary>
    /// Platform names; GetPlatform returns a member's name.
    /// </summary>
    public enum UserAgentAndPlatform
    {
        Android
    }
}
