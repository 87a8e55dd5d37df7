namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Feature constants from common model
    /// </summary>
    public class CommonFeatures
    {
        /// <summary>
        /// This feature is enabled if user access to Barcodescanning
        /// </summary>
        public const string BARCODE_SCANNING = "BarcodeScanning";

        /// <summary>
        /// Indicates the BackendFeature BarcodeScanning_Search to check if barcode scanning interaction
        /// exists in search module of user.
        /// </summary>
        public const string BARCODE_SCANNING_SEARCH = "BarcodeScanningSearch";

        /// <summary>
        /// Indicates the BackendFeature IncreaseStepSize to check if plus or minus step is configurable
        /// </summary>
        public const string CONFIGURABLE_PLUS_MINUS_STEP_SIZE = "ConfigurablePlusMinusStepSize";
        
        /// <summary>
        /// This feature is enabled if user access to external notes
        /// </summary>
        public const string EXTERNAL_NOTES = "ExternalNotes";


        /// <summary>
        /// This feature is enabled if user has access to GlobalAppSettings
        /// </summary>
        public const string GLOBAL_APP_SETTINGS = "GlobalAppSettings";

        /// <summary>
        /// This feature is enabled if user access to Gps
        /// </summary>
        public const string GPS_LOGGING_BY_USER = "GpsLoggingByUser";

        /// <summary>
        /// Enables the MultiSite UI flag for sites which are not configured as transaction sites but still wish to use Multi-Site
        /// </summary>
        public const string MULTI_SITE = "MultiSite";

        /// <summary>
        /// Several names here hold the same text as in CommonBackendFeatures, so a change to one
        /// value should be made in both classes.
        /// </summary>
        public const string NO_CONNECTION_MESSAGE_IMPROVEMENT = "NoConnectionMessageImprovement";

        public const string PERFORMANCE_IMPROVEMENTS = "PerformanceImprovements";

        /// <summary>
        /// The constant name and its string value differ, and lookups use the string value.
        /// </summary>
        public const string PROTECT_PROFILE_WITH_PASSWORD = "ProfilePasswordProtected";

        /// <summary>
        /// This feature is enabled if sales representative role is present.
        /// </summary>
        public const string SALES_REPRESENTATIVE = "SalesRepresentative";

        public const string UNEXPECTED_ERROR_TRY_AGAIN = "UnexpectedErrorTryAgain";

        public const string UPDATE_LABELS = "UpdateLabels";
    }
}
