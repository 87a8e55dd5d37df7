/*
 * Keeps a persisted "full data download needed" flag, with an optional reason text, in one
 * DatabaseInfo record under IS_FULL_DATA_DOWNLOAD_NEEDED_KEY, read and written through the given
 * connection. SetFullDataDownloadNeeded creates or updates that record,
 * OnFullDataDownloadExecutedSuccessfully clears its flag, and the two query methods report the
 * flag and reason.
 */
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
#pragma warning disable CA1819 // Properties should not return arrays
#pragma warning disable CA2225 // Operator overloads have named alternates


    public class FullDataDownload
    {
        /// <summary>
        /// Reason values a caller can pass to SetFullDataDownloadNeeded; nothing in this class
        /// reads them.
        /// </summary>
        public const string REQUIRED_BY_BACKEND = "RequiredByBackend";
        public const string MULTI_SITE_ACTIVE = "MultiSiteActive";
        public const string BACKEND_CHANGED = "BackendChanged";

        private const string IS_FULL_DATA_DOWNLOAD_NEEDED_KEY = "IsFullDataDownload";

        #region Public static methods

        public static bool IsFullDataDownloadNeeded(IDataConnection dataConnection)
        {
            bool result = false;
            var info = DatabaseInfo.Read(dataConnection, IS_FULL_DATA_DOWNLOAD_NEEDED_KEY);
            if (info != null)
            {
                // A missing record and a null BooleanValue both count as not needed.
                result = info.BooleanValue.GetValueOrDefault();
            }
            return result;
        }

        public static string IsFullDataDownloadNeededReason(IDataConnection dataConnection)
        {
            string result = null;
            var info = DatabaseInfo.Read(dataConnection, IS_FULL_DATA_DOWNLOAD_NEEDED_KEY);
            if (info != null)
            {
                // The reason is returned only while the flag is set, so after clearing this gives
                // null even though TextValue is kept.
                if (info.BooleanValue.GetValueOrDefault())
                {
                    result = info.TextValue;
                }
            }
            return result;
        }

        public static void OnFullDataDownloadExecutedSuccessfully(IDataConnection dataConnection)
        {
            var info = DatabaseInfo.Read(dataConnection, IS_FULL_DATA_DOWNLOAD_NEEDED_KEY);
            if (info != null)
            {
                // Only the flag is reset and TextValue keeps the last reason; with no record
                // nothing is written.
                info.BooleanValue = false;
                info.Write(dataConnection);
            }
        }

        public static void SetFullDataDownloadNeeded(IDataConnection dataConnection, string reason = null)
        {
            var info = DatabaseInfo.Read(dataConnection, IS_FULL_DATA_DOWNLOAD_NEEDED_KEY);

            // The first call creates the record under the shared key so later Reads find it.
            if (info == null)
            {
                info = new DatabaseInfo();
                info.Key = IS_FULL_DATA_DOWNLOAD_NEEDED_KEY;
            }

            info.BooleanValue = true;
            // Replaces any earlier reason, with null when none is given.
            info.TextValue = reason;
            info.Write(dataConnection);
        }

        #endregion
    }
}
