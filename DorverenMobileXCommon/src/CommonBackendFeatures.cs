namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Feature constants from common model
    /// </summary>
    public class CommonBackendFeatures
    {
        /// <summary>
        /// Indicates the BackendFeature BarcodeScanning to check if barcode scanning interaction
        /// exists in activity of user.
        /// </summary>
        public const string BARCODE_SCANNING = "BarcodeScanning";

        /// <summary>
        /// Indicates the BackendFeature BarcodeScanning_Search to check if barcode scanning interaction
        /// exists in search module of user.
        /// </summary>
        public const string BARCODE_SCANNING_SEARCH = "BarcodeScanningSearch";

        /// <summary>
        /// Indicates the BackendFeature IncreaseStepSize to check if plus or minus qty step size is configurable
        /// exists in Scheduled Inspections module of user.
        /// </summary>
        public const string CONFIGURABLE_PLUS_MINUS_STEP_SIZE = "ConfigurablePlusMinusStepSize";

        /// <summary>
        /// Enables formatting Visit Report HTML
        /// </summary>
        public const string CUSTOMIZED_HTML_VISIT_REPORTS = "CustomizedHtmlVisitReports";
        /// <summary>
        /// Indicates the BackendFeature external file upload.
        /// </summary>
        public const string EXTERNAL_FILE_UPLOAD = "ExternalFileUpload";

        /// <summary>
        /// Indicates whether GPS location is sent with each transaction.
        /// </summary>
        public const string GPS_LOGGING_BY_USER = "GpsLoggingByUser";

        /// <summary>
        /// These string values must match the feature names the backend sends; the constant names
        /// are for code only.
        /// </summary>
        public const string MFS_DOCUMENT_V2_AVAILABLE = "MFS_Document_v2_Available";

        public const string NO_CONNECTION_MESSAGE_IMPROVEMENT = "NoConnectionMessageImprovement";

        public const string SALES_REPRESENTATIVE = "SalesRepresentative";

        public const string UNEXPECTED_ERROR_TRY_AGAIN = "UnexpectedErrorTryAgain";
    }
}
