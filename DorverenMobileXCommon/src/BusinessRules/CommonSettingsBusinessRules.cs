/*
 * Validates profile environment setting values against a static registry of per-key rules and
 * reports each setting's expected data type. A subclass calls InitCommonSettingValidations to fill
 * the registry, after which IsValid and GetSettingType look entries up by setting key. Each entry
 * is a typed SettingValidation<T>. It first turns the raw object into T, converting enum display
 * strings where needed, then runs an optional check delegate that receives the value and the
 * localized field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.BusinessRules
{
    public class CommonSettingsBusinessRules
    {
        /// <summary>
        /// Shared by all callers and subclasses. Entries are only appended and lookups take the
        /// first entry with a matching key, so a key registered twice keeps its first rule.
        /// </summary>
        protected static List<SettingValidation> _settingValidations = new List<SettingValidation>();

        private static List<SettingValidation> SettingValidations
        {
            get
            {
                return _settingValidations;
            }
        }

        /// <summary>
        /// Keys with no registered rule are accepted with a null message; otherwise the result and
        /// message come from that rule's Validate(object, out string).
        /// </summary>
        public static bool IsValid(string settingKey, object value, out string message)
        {
            SettingValidation settingValidation = SettingValidations.Where(x => x.ProfileEnvironmentSettingKey == settingKey).FirstOrDefault();
            if (settingValidation == null)
            {
                message = null;
                return true;
            }
            return settingValidation.Validate(value, out message);

        }

        public static Type GetSettingType(string settingKey)
        {
            SettingValidation settingValidation = SettingValidations.Where(x => x.ProfileEnvironmentSettingKey == settingKey).FirstOrDefault();
            // Null when the key has no registered rule.
            return settingValidation?.DataType;
        }

        /// <summary>
        /// Field names are read from the label dictionary at registration time, so it must be
        /// loaded before this runs. A null check delegate means any value that converts to the
        /// declared type passes. Calling this again appends a second copy of each entry.
        /// </summary>
        protected static void InitCommonSettingValidations()
        {

            _settingValidations.Add(new SettingValidation<bool>("IsUpdatingLabels", CommonAppCore.LabelDictionary["UpdateLabels"].LabelText, null));
            _settingValidations.Add(new SettingValidation<AutoSyncType>("AutoSync", CommonAppCore.LabelDictionary["IsAutoSyncSetting"].LabelText, null));
            // Interval checks reject only negative values, so zero passes.
            _settingValidations.Add(new SettingValidation<int>("DownSyncInterval", CommonAppCore.LabelDictionary["DownSyncIntervalSetting"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<int>("UpSyncInterval", CommonAppCore.LabelDictionary["UpSyncIntervalSetting"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<bool>("MustAutoUpSyncAfterStateChange", CommonAppCore.LabelDictionary["MustAutoUpSyncAfterStateChange"].LabelText, null));
            _settingValidations.Add(new SettingValidation<bool>("MustAutoUpSyncWhenOrderingNow", CommonAppCore.LabelDictionary["MustAutoUpSyncWhenOrderingNow"].LabelText, null));
            _settingValidations.Add(new SettingValidation<bool>("UpSyncGPSInformation", CommonAppCore.LabelDictionary["SendGPSInformation"].LabelText, null));
            _settingValidations.Add(new SettingValidation<bool>("EnableGpsLoggingInterval", CommonAppCore.LabelDictionary["EnableGpsLoggingInterval"].LabelText, null));
            // The GPS interval is a double, so a value must arrive boxed as double to get past the
            // cast; negative values then fail.
            _settingValidations.Add(new SettingValidation<double>("GpsLoggingInterval", CommonAppCore.LabelDictionary["GpsLoggingInterval"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<int>("SyncLogRetentionDays", CommonAppCore.LabelDictionary["SyncLogRetentionDaysSetting"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<ReadableIdentifierType>("ReadableIdentifier", CommonAppCore.LabelDictionary["ReadableIdentitfierTypeSetting"].LabelText, null));
            // String rules without a check accept any string, including an empty one.
            _settingValidations.Add(new SettingValidation<string>("DefaultIdentifierSeparator", CommonAppCore.LabelDictionary["Separator"].LabelText, null));
            _settingValidations.Add(new SettingValidation<double>("QuantityChangeStepSize", CommonAppCore.LabelDictionary["QuantityChangeStepSize"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            // Accepted range is 0 to 60000 inclusive: 60000 passes, while 60000.5 fails with the
            // must-be-smaller message.
            _settingValidations.Add(new SettingValidation<double>("DurationChangeStepSize", CommonAppCore.LabelDictionary["DurationChangeStepSize"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    else if(value > 60000)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldValueMustBeSmallerThan", fieldname, 60000]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<bool>("ScanBarcodeSearch", CommonAppCore.LabelDictionary["ScanBarcodeSearch"].LabelText, null));
            _settingValidations.Add(new SettingValidation<bool>("IsDocumentsAutoDownload", CommonAppCore.LabelDictionary["DocumentsAutoDownloadSetting"].LabelText, null));
            _settingValidations.Add(new SettingValidation<DocumentsDownloadRangeOption>("DocumentsDownloadRangeOption", CommonAppCore.LabelDictionary["AutomaticDocumentDownloadRange"].LabelText, null));
            _settingValidations.Add(new SettingValidation<int>("DocumentsDaysForward", CommonAppCore.LabelDictionary["SettingDocumentsForOrdersStartingWithinDaysFromNow"].LabelText,
                (value, fieldname) =>
                {
                    if (value < 0)
                    {
                        return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]);
                    }
                    return new SettingValidation.Result();
                }));
            _settingValidations.Add(new SettingValidation<string>("BshellCommand", CommonAppCore.LabelDictionary["BshellCommand"].LabelText, null));
            _settingValidations.Add(new SettingValidation<LoggingLevel>("LoggingLevel", CommonAppCore.LabelDictionary["LogLevel"].LabelText, null));
        }

        /// <summary>
        /// Non-generic base that lets rules of different value types share one list and be looked
        /// up by key.
        /// </summary>
        protected abstract class SettingValidation
        {
            /// <summary>
            /// Defaults to success with a null message, which is what each check delegate here
            /// returns for a valid value.
            /// </summary>
            public class Result
            {
                public bool Succes;
                public string Message;
                public Result(bool succes = true, string message = null)
                {
                    Succes = succes;
                    Message = message;
                }

            }
            abstract public string ProfileEnvironmentSettingKey { get; }
            abstract public Type DataType { get; }
            abstract public bool Validate(object valueObject, out string message);
        }

        /// <summary>
        /// Rule for one setting key whose values must be of type T, with an optional check delegate
        /// applied after conversion.
        /// </summary>
        protected class SettingValidation<T> : SettingValidation 
        {
            private string _appSettingName;
            private string _profileEnvironmentSettingKey;
            private string _fieldname;

            /// <summary>
            /// Receives the converted value and the field name and returns a Result whose Message
            /// is reported on failure; may be null.
            /// </summary>
            private Func<T, string, Result> _validateFunc;

            public SettingValidation(string profileEnvironmentSettingKey, string fieldname, Func<T, string, Result> validateFunc)
            {
                _profileEnvironmentSettingKey = profileEnvironmentSettingKey;
                _fieldname = fieldname;
                _validateFunc = validateFunc;
            }

            public string AppSettingName
            {
                get
                {
                    return _appSettingName;
                }
            }

            public override string ProfileEnvironmentSettingKey
            {
                get
                {
                    return _profileEnvironmentSettingKey;
                }
            }

            public override Type DataType
            {
                get
                {
                    return typeof(T);
                }
            }

            /// <summary>
            /// A null value is always accepted. Enum settings may arrive as display strings and are
            /// mapped to an enum member first; an unknown string fails with the invalid-enum
            /// message. For value types the cast below is an unboxing conversion, so the boxed type
            /// must match T exactly. A boxed int given to a double rule fails with the
            /// could-not-cast message, whose type name reads system.double.
            /// </summary>
            public override bool Validate(object valueObject, out string message)
            {
                if (valueObject == null)
                {
                    message = null;
                    return true;
                }

                T value;

                if (typeof(T).GetTypeInfo().IsEnum && valueObject is string)
                {
                    // Check if T is enum and valueObject is string. We need to convert the string to an enum.
                    if(ConvertEnumFromString((string)valueObject, out T valueEnum))
                    {
                        // Replaces the string with the boxed enum member so the cast below unboxes
                        // it to T.
                        valueObject = valueEnum;
                    }
                    else
                    {
                        message = CommonAppCore.MessageDictionary["ValidationFieldInvalidEnumValue", _fieldname, (string)valueObject];
                        return false;
                    }
                }

                try
                {
                    // For a string rule a string value passes unchanged, while any other object
                    // type makes the cast throw.
                    value = (T)valueObject;
                }
                catch (Exception)
                {
                    // valueObject cannot be null here because null values returned earlier.
                    message = CommonAppCore.MessageDictionary["ValidationFieldCouldNotBeCastToType", valueObject.ToString(), _fieldname, DataType.ToString().ToLower()];
                    return false;
                }

                return Validate(value, out message);
            }

            /// <summary>
            /// Passes the value and the localized field name to the check delegate. The delegate's
            /// message is returned only on failure, and with no delegate every value passes.
            /// </summary>
            public bool Validate(T value, out string message)
            {
                if(_validateFunc != null)
                {
                    Result result = _validateFunc(value, _fieldname);
                    if(result.Succes)
                    {
                        message = null;
                        return true;
                    }
                    else
                    {
                        message = result.Message;
                        return false;
                    }
                }
                message = null;
                return true;
            }

            /// <summary>
            /// Compares the input case-sensitively with each enum member name after
            /// AddDotsAndMakeLowercaseWords is applied to it, in the order Enum.GetValues returns.
            /// The first match wins; with no match it yields default(T) and false.
            /// </summary>
            private bool ConvertEnumFromString(string valueString, out T valueEnum)
            {
                foreach (T enumValue in Enum.GetValues(typeof(T)))
                {
                    if (valueString == enumValue.ToString().AddDotsAndMakeLowercaseWords())
                    {
                        valueEnum = enumValue;
                        return true;
                    }
                }
                valueEnum = default;
                return false;
            }
        }
    }
}
