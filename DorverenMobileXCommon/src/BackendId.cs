/*
 * Keeps two backend identifiers in static fields: the one currently held in memory and the one
 * stored in the local database under the "BackendId" key. Initialize loads the stored value into
 * the local field. Update writes the in-memory value to the database and then copies it into the
 * local field. IsCorrect compares the two and reports a mismatch only when both are set and
 * differ. BackendIndicator has to be set before Update, because Update stores whatever it holds,
 * null included.
 */
using Dorveren.MobileX.Common.Entities;

namespace Dorveren.MobileX.Common
{
    internal class BackendId : DatabaseInfo
    {
        private const string BACKEND_ID_KEY = "BackendId";

        private static string _backendId;
        private static string _localBackendId;

        /// <summary>
        /// All members are static, and the private constructor keeps callers from creating
        /// instances.
        /// </summary>
        private BackendId()
        {
        }

        public static void Initialize(IDataConnection dataConnection)
        {
            _localBackendId = Read(dataConnection);
        }

        /// <summary>
        /// Returns null when no row with the key exists, and otherwise returns that row's text
        /// value.
        /// </summary>
        public static string Read(IDataConnection dataConnection)
        {
            string returnValue = null;

            var entity = DatabaseInfo.Read(dataConnection, BACKEND_ID_KEY);

            if (entity != null)
            {
                returnValue = entity.TextValue;
            }

            return returnValue;
        }

        public static void Update(IDataConnection dataConnection)
        {
            // Reuses the stored row, or creates a new one carrying the key when none exists yet.
            var info = Read(dataConnection, BACKEND_ID_KEY);

            if (info == null)
            {
                info = New<DatabaseInfo>();
                info.Key = BACKEND_ID_KEY;
            }

            info.TextValue = _backendId;
            info.Write(dataConnection);

            // After the write the two fields match, so IsCorrect returns true until
            // BackendIndicator changes.
            _localBackendId = _backendId;
        }

        /// <summary>
        /// Example: local "A" with current "B" gives false. Local "A" with a current value that is
        /// null or blank gives true. A blank local value gives true whatever the current value is.
        /// </summary>
        public static bool IsCorrect()
        {
            var returnValue = false;

            if (string.IsNullOrWhiteSpace(_localBackendId))
            {
                returnValue = true;
            }
            else
            {
                if (_backendId != _localBackendId && !string.IsNullOrWhiteSpace(_backendId))
                {
                    returnValue = false;
                }
                else
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        internal static string BackendIndicator
        {
            get { return _backendId; }
            set { _backendId = value; }
        }

        internal static string LocalBackendIndicator
        {
            get { return _localBackendId; }
            set { _localBackendId = value; }
        }
    }
}
