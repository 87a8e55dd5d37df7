using System;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// These are useful for development and test and debugging. In production, the arg values should be set as empty strings.
    /// </summary>
    public static class CommandLineArgs
    {
        /// <summary>
        /// For logon
        /// </summary>
        public enum SupportedArg
        {
            UserName,
            Password,
            IsAutoLogin,
            IsAutoLoginNextTime,
            BaseUrl,
            Tenant,
            Environment,
            BshellCommand,
            Company,
            UserTimeZone,
            DownSyncInterval,
            UpSyncInterval,
            SyncDelayForTest,
            IsInitialLoad,
            MustReCreateTables,
            DownloadBufferSize,
            IsCheckingLabels,
            ServiceEngineer,
        }

        public enum ArgResult
        {
            /// <summary>
            /// A NotFound result means the caller keeps its own value.
            /// </summary>
            NotFound, // Value out is NOT assigned, actual  value must be assigned by caller
            DebugValue, // Value out is assigned with Debug value, which also is the actual  value
            CaseError, // CommandLineArgs value was entered with the wrong case, match not done, value out is NOT assigned
            RunTimeValue // Value out IS assigned with debug value, but actual value must be supplied by the caller
        }

        public static ArgResult TryGetIntArg(SupportedArg argId, ref int value)
        {
            // The value is wrapped so this overload can share the nullable one; it is copied back
            // only on DebugValue.
            var val = new int?(value);
            var res = TryGetIntArg(argId, ref val);
            if (res == ArgResult.DebugValue && val != null)
                value = (int)val;

            return res;
        }

        public static ArgResult TryGetIntArg(SupportedArg argId, ref int? value)
        {
            // Always returns RunTimeValue and leaves the value unchanged, so callers keep their
            // own value.
            return ArgResult.RunTimeValue;
        }

        public static ArgResult TryGetDoubleArg(SupportedArg argId, ref double? value)
        {
            // Same as the int version: the value is left unchanged.
            return ArgResult.RunTimeValue;
        }

        public static ArgResult TryGetBooleanArg(SupportedArg argId, ref bool? value)
        {
            // Same as the int version: the value is left unchanged.
            return ArgResult.RunTimeValue;
        }

        public static ArgResult TryGetArg(SupportedArg argId, ref string value)
        {
            // Same as the others: the string the caller passed stays as it is.
            return (ArgResult.RunTimeValue);
        }
    }
}
