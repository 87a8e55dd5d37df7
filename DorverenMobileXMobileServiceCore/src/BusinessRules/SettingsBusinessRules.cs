/*
 * Builds the list of per-setting validation entries for the mobile service, each tying a setting
 * name and value type to a localized label and, for some settings, a value rule.
 * InitSettingValidations clears the shared static _settingValidations list, adds the
 * service-specific entries, calls InitCommonSettingValidations to append the common ones, and only
 * then sets the guard flag. Label texts are looked up from CommonAppCore.LabelDictionary once,
 * when each entry is built. The error messages inside the rule delegates are looked up only when a
 * rule rejects a value.
 */
using System.Linq;
using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using static Dorveren.MobileX.Common.BusinessRules.CommonSettingsBusinessRules;

namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    /// <summary>
    /// Adds no instance state; it only fills the inherited static validation list through the
    /// static initializer below.
    /// </summary>
    public class SettingsBusinessRules : CommonSettingsBusinessRules
    {
        /// <summary>
        /// Set only after every entry, common ones included, has been added. If a call throws
        /// part-way, the flag stays false and the next call rebuilds the list from empty.
        /// </summary>
        protected static bool _settingValidationInitialized;

        /// <summary>
        /// Idempotent: once a run has completed, later calls return at once without touching the
        /// list. The list it fills is static, so one call serves every user of the settings rules.
        /// </summary>
        public static void InitSettingValidations()
        {
            if (_settingValidationInitialized) return;

            // Clearing first stops a retry after a failed run from duplicating the entries that
            // were added before the failure.
            _settingValidations.Clear();

            // Entries that pass a null delegate get no value rule here; only the type argument and
            // the label are given.
            _settingValidations.Add(new SettingValidation<bool>("HasItemSpecificReadableIdentifier",
                CommonAppCore.LabelDictionary["ItemSpecificReadableIdentifierLabel"].LabelText, null));

            _settingValidations.Add(new SettingValidation<ReadableIdentifierType>("ItemSpecificReadableIdentifier",
                CommonAppCore.LabelDictionary["ItemSpecificReadableIdentifierLabel"].LabelText, null));

            _settingValidations.Add(new SettingValidation<string>("ItemSpecificReadableIdentifierSeparator",
                CommonAppCore.LabelDictionary["Separator"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ScanBarcodeItemCode",
                CommonAppCore.LabelDictionary["ScanBarcodeItemCode"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ScanBarcodeSerialNumber",
                CommonAppCore.LabelDictionary["ScanBarcodeSerialNumber"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("UseUserLanguage",
                CommonAppCore.LabelDictionary["UseUserLanguage"].LabelText, null));

            // Null or empty means no fixed application language and is accepted. Any other code
            // must equal, ordinally and case-sensitively, the LanguageCode of an entry returned by
            // Language.GetLanguages(false).
            _settingValidations.Add(new SettingValidation<string>("ApplicationLanguageCode",
                            CommonAppCore.LabelDictionary["LanguageUsedByApplication"].LabelText,
                            (value, fieldname) =>
                            {
                                if (string.IsNullOrEmpty(value))
                                {
                                    return new SettingValidation.Result(true, null);
                                }
                                else if (Language.GetLanguages(false)?.Where(l => l.LanguageCode == value).FirstOrDefault() == null)
                                {
                                    return new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldInvalidEnumValue", fieldname, value]);
                                }
                                else
                                {
                                    return new SettingValidation.Result(true, null);
                                }
                            }));

            _settingValidations.Add(new SettingValidation<bool>("SplitVisitOnOverlap",
                CommonAppCore.LabelDictionary["SplitVisitOnOverlapSetting"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("SplitVisitOnTime",
                CommonAppCore.LabelDictionary["SplitVisitOnTimeSetting"].LabelText, null));

            // Zero passes and only negatives fail. Because the value is a double, NaN also fails,
            // since NaN >= 0 is false.
            _settingValidations.Add(new SettingValidation<double>("SplitVisitTime",
                CommonAppCore.LabelDictionary["VisitSplitTimeSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
                );

            _settingValidations.Add(new SettingValidation<bool>("ShowAcceptDeclineButtonsInAgenda",
                CommonAppCore.LabelDictionary["ShowAcceptDeclineButtons"].LabelText, null));

            _settingValidations.Add(new SettingValidation<VisitsToDisplayType>("VisitsToDisplayType",
                CommonAppCore.LabelDictionary["VisitsToDisplay"].LabelText, null));

            // The same non-negative rule covers both day windows: 0 passes, while -1 yields the
            // cannot-be-negative message with the field name.
            _settingValidations.Add(new SettingValidation<int>("VisitsDaysFromNow",
                CommonAppCore.LabelDictionary["DisplayOfTheFuture"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
                );

            _settingValidations.Add(new SettingValidation<int>("VisitsDaysBeforeNow",
                CommonAppCore.LabelDictionary["DisplayFromThePast"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
                );

            _settingValidations.Add(new SettingValidation<WarningSetting>("InspectionCompletionCheck",
                CommonAppCore.LabelDictionary["InspectionCompletionCheck"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ChangeStatusActivitiesByOneAction",
                CommonAppCore.LabelDictionary["ChangeStatusActivitiesByOneAction"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ConfirmCompletingActivities",
                CommonAppCore.LabelDictionary["ConfirmCompletingActivities"].LabelText, null));

            _settingValidations.Add(new SettingValidation<DefaultAssignmentActualTimesOption>("DefaultAssignmentActualTimes",
                CommonAppCore.LabelDictionary["DefaultAssignmentActualTimesSetting"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("StartStopTravel",
                CommonAppCore.LabelDictionary["StartStopTravelRegistration"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ConfirmTravelStopData",
                CommonAppCore.LabelDictionary["ConfirmTravelStopData"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("ShowCompletedActivitiesBeforeReport",
                CommonAppCore.LabelDictionary["ShowCompletedActivitiesBeforeReport"].LabelText, null));

            _settingValidations.Add(new SettingValidation<VisitReportContentType>("VisitReportContent",
                CommonAppCore.LabelDictionary["VisitReportBasedOn"].LabelText, null));

            _settingValidations.Add(new SettingValidation<bool>("AllowAssignmentsOtherEngineersInVisitReport",
                CommonAppCore.LabelDictionary["AllowAssignmentsOtherEngineersInVisitReport"].LabelText, null));

            // The weeks-after and weeks-before counts follow the same rule, so a value of 0 is
            // valid.
            _settingValidations.Add(new SettingValidation<int>("HoursWeeksAfter",
                CommonAppCore.LabelDictionary["HoursWeeksAfterSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
            );

            _settingValidations.Add(new SettingValidation<int>("HoursWeeksBefore",
                CommonAppCore.LabelDictionary["HoursWeeksBeforeSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
            );

            _settingValidations.Add(new SettingValidation<bool>("MustAutoDownloadSerialHistory",
                CommonAppCore.LabelDictionary["AutoDownloadSerialHistorySetting"].LabelText, null));

            // Each serial-history period is split into a non-negative count and a separate unit
            // setting, and the count and its unit are registered with the same label text.
            _settingValidations.Add(new SettingValidation<int>("SerialHistoryPeriodValue",
                CommonAppCore.LabelDictionary["SerialHistoryAutoDownloadDisplayPeriodSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
            );

            _settingValidations.Add(new SettingValidation<SerialHistoryPeriodUnit>("SerialHistoryPeriodUnit",
                CommonAppCore.LabelDictionary["SerialHistoryAutoDownloadDisplayPeriodSetting"].LabelText, null));

            _settingValidations.Add(new SettingValidation<int>("SerialHistoryManualDownloadPeriodValue",
                CommonAppCore.LabelDictionary["SerialHistoryManualDownloadDisplayPeriodSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
            );

            _settingValidations.Add(new SettingValidation<SerialHistoryPeriodUnit>("SerialHistoryManualDownloadPeriodUnit",
                CommonAppCore.LabelDictionary["SerialHistoryManualDownloadDisplayPeriodSetting"].LabelText, null));

            _settingValidations.Add(new SettingValidation<int>("SerialHistoryCleanupPeriodValue",
                CommonAppCore.LabelDictionary["SerialHistoryCleanupDisplayPeriodSetting"].LabelText,
                (value, fieldname) =>
                    value >= 0 ? new SettingValidation.Result(true, null)
                          : new SettingValidation.Result(false, CommonAppCore.MessageDictionary["ValidationFieldCannotBeNegative", fieldname]))
            );

            _settingValidations.Add(new SettingValidation<SerialHistoryPeriodUnit>("SerialHistoryCleanupPeriodUnit",
                CommonAppCore.LabelDictionary["SerialHistoryCleanupDisplayPeriodSetting"].LabelText, null));

            // The common entries go into the same list cleared above, after the service-specific
            // ones.
            InitCommonSettingValidations();

            _settingValidationInitialized = true;
        }
    }
}
