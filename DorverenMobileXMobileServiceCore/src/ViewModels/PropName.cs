namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Property names that view models raise, check and report errors on.
    /// </summary>
    public static class PropName
    {
        public const string IsNewPhysicalBreakdownAllowed = "IsNewPhysicalBreakdownAllowed";
        public const string IsNewPhysicalBreakdownEnabled = "IsNewPhysicalBreakdownEnabled";
        public const string TotalUsedChangeQuantity = "TotalUsedChangeQuantity";
        public const string ToChangeQuantityValue = "ToChangeQuantityValue";
        public const string IsTotalUsedChangeQuantityEnabled = "IsTotalUsedChangeQuantityEnabled";
    }
}
