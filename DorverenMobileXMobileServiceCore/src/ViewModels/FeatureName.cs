namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Names of features checked with FeatureActive.Instance.IsActive.
    /// </summary>
    public static class FeatureName
    {
        public const string ConfigurablePlusMinusStepSize = "ConfigurablePlusMinusStepSize";
    }
}
