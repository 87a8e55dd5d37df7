namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// ChangeValue is the default value.
    /// </summary>
    public enum UpdateAction
    {
        ChangeValue,
        Confirm
    }
}
