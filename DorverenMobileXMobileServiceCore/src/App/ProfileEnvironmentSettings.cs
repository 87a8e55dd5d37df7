/*
 * Exposes typed settings for the mobile service app, kept per profile and environment on top of
 * CommonProfileEnvironmentSettings. Each property maps one string key constant to a stored value.
 * A few properties read and write the inherited Settings dictionary directly and create a
 * ProfileEnvironmentSetting entry on first write. Most go through inherited Get/Set preference
 * helpers, and many have an Is...Readonly companion on the same key. Getters substitute fixed
 * values when nothing usable is stored, and several setters write only when CheckSettingValid
 * accepts the value. Serial history start dates are built from a value and unit pair, and two
 * static helpers pick a readable-identifier type and separator per entity name from
 * AppCore.ProfileEnvironmentSettings.
 */
using System;
using ILib = Dorveren.MobileX.Common.Lib;
using IEnt = Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.App
{
	/// <summary>
	/// Every property reads and writes inherited state keyed by the constants below, so two
	/// properties on the same key see each other's writes. The Is...Readonly getters have no setter
	/// and only query their key.
	/// </summary>
	public class ProfileEnvironmentSettings : CommonProfileEnvironmentSettings
	{
		/// <summary>
		/// Each constant's text is the lookup key in the inherited store. For the directly managed
		/// properties it is also the Setting field of a new entry. Changing a string therefore
		/// makes entries saved under the old text unreachable through these properties.
		/// </summary>
		public const string SERVICE_ENGINEER_KEY = "ServiceEngineer";

		/// <summary>
		/// The zoom factors and the view definition have no fallback, so their getters return null
		/// until a value has been stored.
		/// </summary>
		public const string SCHEDULE_DAY_ZOOM_FACTOR = "ScheduleDayZoomFactor";
		public const string SCHEDULE_WEEK_ZOOM_FACTOR = "ScheduleWeekZoomFactor";
		public const string SCHEDULE_VIEW_DEFINITION = "ScheduleViewDefinition";
		/// <summary>
		/// Both minimum durations fall back to 10 in their getters. This class does not fix the
		/// unit of that number.
		/// </summary>
		public const string SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION = "ScheduleMinVisibleTravelDuration";

		public const string SCHEDULE_MIN_VISIT_DURATION = "ScheduleMinVisitDuration";

		public const string NEW_TASK_OR_INSPECTION_DEFAULT_KEY = "NewTaskOrInspectionDefault";
		/// <summary>
		/// These default-choice keys are stored and read back as raw strings, with null when the
		/// key is absent.
		/// </summary>
		public const string NEW_OTHER_COST_TYPE_DEFAULT_KEY = "NewOtherCostTypeDefault";
		public const string NEW_TRAVEL_TYPE_DEFAULT_KEY = "NewTravelTypeDefault";
		public const string NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY = "NewMaterialCostSourceDefault";

		/// <summary>
		/// Each readable-identifier family has three keys: an on/off flag, the identifier type
		/// stored as enum text, and a separator string. The static helpers at the end consult the
		/// family's type only when its flag reads true.
		/// </summary>
		public const string HAS_ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY = "HasItemSpecificReadableIdentifier";
		public const string ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY = "ItemSpecificReadableIdentifier";
		public const string ITEM_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY = "ItemSpecificReadableIdentifierSeparator";

		public const string HAS_LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY = "HasLaborTypeSpecificReadableIdentifier";
		public const string LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY = "LaborTypeSpecificReadableIdentifier";
		public const string LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY = "LaborTypeSpecificReadableIdentifierSeparator";

		public const string HAS_SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY = "HasServiceTaskSpecificReadableIdentifier";
		public const string SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY = "ServiceTaskSpecificReadableIdentifier";
		public const string SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY = "ServiceTaskSpecificReadableIdentifierSeparator";

		/// <summary>
		/// These are two independent barcode flags, one for item codes and one for serial numbers.
		/// Both are read with false as the second argument.
		/// </summary>
		public const string SCAN_BARCODE_ITEM_CODE = "ScanBarcodeItemCode";
		public const string SCAN_BARCODE_SERIAL_NUMBER = "ScanBarcodeSerialNumber";

		/// <summary>
		/// The language flag and the language code are separate keys, so setting one never changes
		/// the other.
		/// </summary>
		public const string USE_USER_LANGUAGE_KEY = "UseUserLanguage";
		public const string APPLICATION_LANGUAGE_CODE_KEY = "ApplicationLanguageCode";

		/// <summary>
		/// The split-visit keys are two flags plus a numeric threshold whose getter falls back to
		/// 60.
		/// </summary>
		public const string SPLIT_VISIT_ON_OVERLAP_KEY = "SplitVisitOnOverlap";
		public const string SPLIT_VISIT_ON_TIME_KEY = "SplitVisitOnTime";
		public const string SPLIT_VISIT_TIME_KEY = "SplitVisitTime";

		/// <summary>
		/// The display type is stored as enum text. The two day counts have no fallback in their
		/// getters and can read null.
		/// </summary>
		public const string VISITS_TO_DISPLAY_TYPE_KEY = "VisitsToDisplayType";
		public const string VISITS_DAYS_BEFORE_NOW_KEY = "VisitsDaysBeforeNow";
		public const string VISITS_DAYS_FROM_NOW_KEY = "VisitsDaysFromNow";

		/// <summary>
		/// This key holds WarningSetting text, and its setter is gated by CheckSettingValid.
		/// </summary>
		public const string INSPECTION_COMPLETION_CHECK = "InspectionCompletionCheck";

		public const string CHANGE_STATUS_ACTIVITIES_BY_ONE_ACTION = "ChangeStatusActivitiesByOneAction";
		public const string CONFIRM_COMPLETING_ACTIVITIES = "ConfirmCompletingActivities";

		/// <summary>
		/// The actual-times option is stored as enum text and read back with Current as the second
		/// argument.
		/// </summary>
		public const string DEFAULT_ASSIGNMENT_ACTUAL_TIMES = "DefaultAssignmentActualTimes";
		public const string ENABLE_START_STOP_TRAVEL_KEY = "StartStopTravel";
		public const string CONFIRM_TRAVEL_STOP_DATA_KEY = "ConfirmTravelStopData";
		public const string SHOW_ACCEPT_DECLINE_BUTTONS_IN_AGENDA_KEY = "ShowAcceptDeclineButtonsInAgenda";

		public const string SHOW_DATABASE_PASSWORD_KEY = "ShowDatabasePassword";

		public const string SHOW_COMPLETED_ACTIVITIES_BEFORE_REPORT_KEY = "ShowCompletedActivitiesBeforeReport";
		public const string VISIT_REPORT_CONTENT_KEY = "VisitReportContent";
		public const string ALLOW_ASSIGNMENTS_OTHER_ENGINEERS_IN_VISIT_REPORT = "AllowAssignmentsOtherEngineersInVisitReport";
		
		/// <summary>
		/// These week counts each fall back to 1 in their getters.
		/// </summary>
		public const string HOURS_WEEKS_BEFORE_KEY = "HoursWeeksBefore";
		public const string HOURS_WEEKS_AFTER_KEY = "HoursWeeksAfter";

		/// <summary>
		/// The serial history keys come in value/unit pairs for three windows: automatic, manual
		/// download and cleanup. Each pair feeds the private GetSerialHistoryStartDate.
		/// </summary>
		public const string SERIAL_HISTORY_MUST_AUTO_DOWNLOAD_KEY = "MustAutoDownloadSerialHistory";
		public const string SERIAL_HISTORY_PERIOD_VALUE_KEY = "SerialHistoryPeriodValue";
		public const string SERIAL_HISTORY_PERIOD_UNIT_KEY = "SerialHistoryPeriodUnit";
		public const string SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_VALUE_KEY = "SerialHistoryManualDownloadPeriodValue";
		public const string SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_UNIT_KEY = "SerialHistoryManualDownloadPeriodUnit";
		public const string SERIAL_HISTORY_CLEAUNUP_PERIOD_VALUE_KEY = "SerialHistoryCleanupPeriodValue";
		public const string SERIAL_HISTORY_CLEAUNUP_PERIOD_UNIT_KEY = "SerialHistoryCleanupPeriodUnit";


		/// <summary>
		/// Forwards every argument unchanged to the base class, with initialize defaulting to
		/// false. This class adds no setup of its own, so all settings state lives in the base.
		/// </summary>
		public ProfileEnvironmentSettings(IDataConnection dataConnection, string profileCode, string environmentCode, bool initialize = false) : base(dataConnection, profileCode, environmentCode, initialize)
		{
		}
		#region Custom code

		/// <summary>
		/// Unlike the helper-based properties, this one works on the inherited Settings dictionary
		/// directly. The getter returns null when the key is absent, and otherwise the entry's
		/// StringValue, which may itself be null.
		/// </summary>
		public string SettingsServiceEngineerId
		{
			get
			{
				if (!Settings.ContainsKey(SERVICE_ENGINEER_KEY))
					return null;
				else
					return Settings[SERVICE_ENGINEER_KEY].StringValue;
			}

			// The first write creates a ProfileEnvironmentSetting stamped with this object's
			// ProfileCode and EnvironmentCode, so the entry belongs to the current
			// profile/environment pair. Later writes change that same entry in place, and
			// assigning null keeps the key present with a null StringValue.
			set
			{
				if (!Settings.ContainsKey(SERVICE_ENGINEER_KEY))
					Settings.Add(SERVICE_ENGINEER_KEY, new IEnt.ProfileEnvironmentSetting() { ProfileCode = ProfileCode, EnvironmentCode = EnvironmentCode, Setting = SERVICE_ENGINEER_KEY, StringValue = value });
				else
					Settings[SERVICE_ENGINEER_KEY].StringValue = value;
			}
		}

		/// <summary>
		/// The value is stored in DoubleValue. With no entry the getter yields null rather than
		/// zero.
		/// </summary>
		public double? ScheduleDayZoomFactor
		{
			get
			{
				if (!Settings.ContainsKey(SCHEDULE_DAY_ZOOM_FACTOR))
					return null;
				else
					return Settings[SCHEDULE_DAY_ZOOM_FACTOR].DoubleValue;
			}

			set
			{
				// Assigning null still creates an entry on the first write, so ContainsKey becomes
				// true while DoubleValue stays null.
				if (!Settings.ContainsKey(SCHEDULE_DAY_ZOOM_FACTOR))
					Settings.Add(SCHEDULE_DAY_ZOOM_FACTOR, new IEnt.ProfileEnvironmentSetting() { ProfileCode = ProfileCode, EnvironmentCode = EnvironmentCode, Setting = SCHEDULE_DAY_ZOOM_FACTOR, DoubleValue = value });
				else
					Settings[SCHEDULE_DAY_ZOOM_FACTOR].DoubleValue = value;
			}
		}

		/// <summary>
		/// Same storage rules as ScheduleDayZoomFactor, on its own key.
		/// </summary>
		public double? ScheduleWeekZoomFactor
		{
			get
			{
				if (!Settings.ContainsKey(SCHEDULE_WEEK_ZOOM_FACTOR))
					return null;
				else
					return Settings[SCHEDULE_WEEK_ZOOM_FACTOR].DoubleValue;
			}

			set
			{
				if (!Settings.ContainsKey(SCHEDULE_WEEK_ZOOM_FACTOR))
					Settings.Add(
						SCHEDULE_WEEK_ZOOM_FACTOR,
						new IEnt.ProfileEnvironmentSetting
						{
							ProfileCode = ProfileCode,
							EnvironmentCode = EnvironmentCode,
							Setting = SCHEDULE_WEEK_ZOOM_FACTOR,
							DoubleValue = value
						}
					);
				else
					Settings[SCHEDULE_WEEK_ZOOM_FACTOR].DoubleValue = value;
			}
		}

		/// <summary>
		/// Stored as an opaque string in StringValue; this class neither parses nor checks it.
		/// </summary>
		public string ScheduleViewDefinition
		{
			get
			{
				if (!Settings.ContainsKey(SCHEDULE_VIEW_DEFINITION))
					return null;
				else
					return Settings[SCHEDULE_VIEW_DEFINITION].StringValue;
			}

			set
			{
				if (!Settings.ContainsKey(SCHEDULE_VIEW_DEFINITION))
					Settings.Add(
						SCHEDULE_VIEW_DEFINITION,
						new IEnt.ProfileEnvironmentSetting
						{
							ProfileCode = ProfileCode,
							EnvironmentCode = EnvironmentCode,
							Setting = SCHEDULE_VIEW_DEFINITION,
							StringValue = value
						}
					);
				else
					Settings[SCHEDULE_VIEW_DEFINITION].StringValue = value;
			}
		}

		/// <summary>
		/// Falls back to 10 both when the key is absent and when the entry exists with a null
		/// IntegerValue. Because the property is non-nullable, callers never see null.
		/// </summary>
		public int ScheduleMinVisibleTravelDuration
		{
			get
			{
				if (!Settings.ContainsKey(SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION))
					return 10;
				else
					return Settings[SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION].IntegerValue ?? 10;
			}

			// The property type is int, so this setter always stores a concrete number and cannot
			// clear the value back to null.
			set
			{
				if (!Settings.ContainsKey(SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION))
					Settings.Add(
						SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION,
						new IEnt.ProfileEnvironmentSetting
						{
							ProfileCode = ProfileCode,
							EnvironmentCode = EnvironmentCode,
							Setting = SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION,
							IntegerValue = value
						}
					);
				else
					Settings[SCHEDULE_MIN_VISIBLE_TRAVEL_DURATION].IntegerValue = value;
			}
		}

		/// <summary>
		/// Same 10 fallback and the same storage rules as ScheduleMinVisibleTravelDuration, on its
		/// own key.
		/// </summary>
		public int ScheduleMinVisitDuration
		{
			get
			{
				if (!Settings.ContainsKey(SCHEDULE_MIN_VISIT_DURATION))
					return 10;
				else
					return Settings[SCHEDULE_MIN_VISIT_DURATION].IntegerValue ?? 10;
			}

			set
			{
				if (!Settings.ContainsKey(SCHEDULE_MIN_VISIT_DURATION))
					Settings.Add(
						SCHEDULE_MIN_VISIT_DURATION,
						new IEnt.ProfileEnvironmentSetting
						{
							ProfileCode = ProfileCode,
							EnvironmentCode = EnvironmentCode,
							Setting = SCHEDULE_MIN_VISIT_DURATION,
							IntegerValue = value
						}
					);
				else
					Settings[SCHEDULE_MIN_VISIT_DURATION].IntegerValue = value;
			}
		}

		/// <summary>
		/// The value is a raw string default, null when the key is absent, with no mapping to an
		/// enum.
		/// </summary>
		public string NewTaskOrInspectionDefault
		{
			get
			{
				if (!Settings.ContainsKey(NEW_TASK_OR_INSPECTION_DEFAULT_KEY))
					return null;
				else
					return Settings[NEW_TASK_OR_INSPECTION_DEFAULT_KEY].StringValue;
			}

			set
			{
				if (!Settings.ContainsKey(NEW_TASK_OR_INSPECTION_DEFAULT_KEY))
					Settings.Add(NEW_TASK_OR_INSPECTION_DEFAULT_KEY, new IEnt.ProfileEnvironmentSetting() { ProfileCode = ProfileCode, EnvironmentCode = EnvironmentCode, Setting = NEW_TASK_OR_INSPECTION_DEFAULT_KEY, StringValue = value });
				else
					Settings[NEW_TASK_OR_INSPECTION_DEFAULT_KEY].StringValue = value;
			}
		}

		public string NewOtherCostTypeDefault
		{
			get
			{
				if (!Settings.ContainsKey(NEW_OTHER_COST_TYPE_DEFAULT_KEY))
					return null;
				else
					return Settings[NEW_OTHER_COST_TYPE_DEFAULT_KEY].StringValue;
			}

			set
			{
				if (!Settings.ContainsKey(NEW_OTHER_COST_TYPE_DEFAULT_KEY))
					Settings.Add(NEW_OTHER_COST_TYPE_DEFAULT_KEY, new IEnt.ProfileEnvironmentSetting() { ProfileCode = ProfileCode, EnvironmentCode = EnvironmentCode, Setting = NEW_OTHER_COST_TYPE_DEFAULT_KEY, StringValue = value });
				else
					Settings[NEW_OTHER_COST_TYPE_DEFAULT_KEY].StringValue = value;
			}
		}

		public string NewMaterialCostSourceGroupDefault
		{
			get
			{
				if (!Settings.ContainsKey(NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY))
					return null;
				else
					return Settings[NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY].StringValue;
			}

			set
			{
				if (!Settings.ContainsKey(NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY))
					Settings.Add(NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY, new IEnt.ProfileEnvironmentSetting() { ProfileCode = ProfileCode, EnvironmentCode = EnvironmentCode, Setting = NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY, StringValue = value });
				else
					Settings[NEW_MATERIAL_COST_SOURCE_GROUP_DEFAULT_KEY].StringValue = value;
			}
		}

		/// <summary>
		/// From here on, properties go through the inherited typed preference helpers instead of
		/// touching Settings directly. This flag passes false as the second argument and is exposed
		/// as bool?. EntityReadableIdentifierType compares it with == true, so null and false act
		/// the same there.
		/// </summary>
		public bool? HasItemSpecificReadableIdentifier
		{
			get
			{
				return GetBooleanPreference(HAS_ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY, false);
			}

			set
			{
				SetBooleanPreference(HAS_ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY, value);
			}
		}

		/// <summary>
		/// Asks the base class whether the preference on the same key is read-only. The setter
		/// above does not consult it and calls SetBooleanPreference regardless.
		/// </summary>
		public bool? IsHasItemSpecificReadableIdentifierReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(HAS_ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY);
			}
		}

		/// <summary>
		/// Stored as text produced by Utils.EnumToLnString and read back with Utils.ParseLnEnum.
		/// The second argument is the same enum member EntityReadableIdentifierType starts from, so
		/// the two stay aligned.
		/// </summary>
		public ReadableIdentifierType ItemSpecificReadableIdentifier
		{
			get
			{
				return Utils.ParseLnEnum(GetStringPreference(ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY), ReadableIdentifierType.OraclePartNumber);
			}

			set
			{
				SetStringPreference(ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY, Utils.EnumToLnString(value));
			}
		}

		public bool? IsItemSpecificReadableIdentifierReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(ITEM_SPECIFIC_READABLE_IDENTIFIER_KEY);
			}
		}

		/// <summary>
		/// The separator is a plain string. Whatever GetStringPreference returns reaches
		/// EntityReadableIdentifierSeparator unchanged.
		/// </summary>
		public string ItemSpecificReadableIdentifierSeparator
		{
			get
			{
				return GetStringPreference(ITEM_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY);
			}

			set
			{
				SetStringPreference(ITEM_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY, value);
			}
		}

		public bool? IsItemSpecificReadableIdentifierSeparatorReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(ITEM_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY);
			}
		}

		/// <summary>
		/// The labor type family mirrors the item family's flag, type and separator on its own
		/// three keys.
		/// </summary>
		public bool? HasLaborTypeSpecificReadableIdentifier
		{
			get
			{
				return GetBooleanPreference(HAS_LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY, false);
			}

			set
			{
				SetBooleanPreference(HAS_LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY, value);
			}
		}

		public ReadableIdentifierType LaborTypeSpecificReadableIdentifier
		{
			get
			{
				return Utils.ParseLnEnum(GetStringPreference(LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY), ReadableIdentifierType.OraclePartNumber);
			}

			set
			{
				SetStringPreference(LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_KEY, Utils.EnumToLnString(value));
			}
		}


		public string LaborTypeSpecificReadableIdentifierSeparator
		{
			get
			{
				return GetStringPreference(LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY);
			}

			set
			{
				SetStringPreference(LABOR_TYPE_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY, value);
			}
		}

		/// <summary>
		/// The service task family also mirrors the item family on its own keys.
		/// </summary>
		public bool? HasServiceTaskSpecificReadableIdentifier
		{
			get
			{
				return GetBooleanPreference(HAS_SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY, false);
			}

			set
			{
				SetBooleanPreference(HAS_SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY, value);
			}
		}

		public ReadableIdentifierType ServiceTaskSpecificReadableIdentifier
		{
			get
			{
				return Utils.ParseLnEnum(GetStringPreference(SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY), ReadableIdentifierType.OraclePartNumber);
			}

			set
			{
				SetStringPreference(SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_KEY, Utils.EnumToLnString(value));
			}
		}

		public string ServiceTaskSpecificReadableIdentifierSeparator
		{
			get
			{
				return GetStringPreference(SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY);
			}

			set
			{
				SetStringPreference(SERVICE_TASK_SPECIFIC_READABLE_IDENTIFIER_SEPARATOR_KEY, value);
			}
		}

		/// <summary>
		/// Non-nullable flag read with false as the second argument; its readonly companion
		/// follows.
		/// </summary>
		public bool ScanBarcodeItemCode
		{
			get
			{
				return GetBooleanPreference(SCAN_BARCODE_ITEM_CODE, false);
			}

			set
			{
				SetBooleanPreference(SCAN_BARCODE_ITEM_CODE, value);
			}
		}

		public bool? IsScanBarcodeItemCodeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SCAN_BARCODE_ITEM_CODE);
			}
		}

		public bool ScanBarcodeSerialNumber
		{
			get
			{
				return GetBooleanPreference(SCAN_BARCODE_SERIAL_NUMBER, false);
			}

			set
			{
				SetBooleanPreference(SCAN_BARCODE_SERIAL_NUMBER, value);
			}
		}

		public bool? IsScanBarcodeSerialNumberReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SCAN_BARCODE_SERIAL_NUMBER);
			}
		}

		/// <summary>
		/// Unlike most flags here, this one passes true as the second argument.
		/// </summary>
		public bool UseUserLanguage
		{
			get
			{
				return GetBooleanPreference(USE_USER_LANGUAGE_KEY, true);
			}

			set
			{
				SetBooleanPreference(USE_USER_LANGUAGE_KEY, value);
			}
		}

		public bool? IsUseUserLanguageReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(USE_USER_LANGUAGE_KEY);
			}
		}

		/// <summary>
		/// The language code is a raw string read through GetStringPreference, with no fallback
		/// applied in this class.
		/// </summary>
		public string ApplicationLanguageCode
		{
			get
			{
				return GetStringPreference(APPLICATION_LANGUAGE_CODE_KEY);
			}

			set
			{
				SetStringPreference(APPLICATION_LANGUAGE_CODE_KEY, value);
			}
		}

		public bool? IsApplicationLanguageCodeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(APPLICATION_LANGUAGE_CODE_KEY);
			}
		}

		public bool SplitVisitOnOverlap
		{
			get
			{
				return GetBooleanPreference(SPLIT_VISIT_ON_OVERLAP_KEY, false);
			}

			set
			{
				SetBooleanPreference(SPLIT_VISIT_ON_OVERLAP_KEY, value);
			}
		}

		public bool? IsSplitVisitOnOverlapReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SPLIT_VISIT_ON_OVERLAP_KEY);
			}
		}

		/// <summary>
		/// Passes true as the second argument, while SplitVisitOnOverlap passes false.
		/// </summary>
		public bool SplitVisitOnTime
		{
			get
			{
				return GetBooleanPreference(SPLIT_VISIT_ON_TIME_KEY, true);
			}

			set
			{
				SetBooleanPreference(SPLIT_VISIT_ON_TIME_KEY, value);
			}
		}

		public bool? IsSplitVisitOnTimeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SPLIT_VISIT_ON_TIME_KEY);
			}
		}

		/// <summary>
		/// The getter replaces a null from GetDoublePreference with 60. Despite the double? type,
		/// it never returns null.
		/// </summary>
		public double? SplitVisitTime
		{
			get
			{
				var value = GetDoublePreference(SPLIT_VISIT_TIME_KEY);
				return value != null ? value : 60;
			}

			set
			{
				// Writes only when CheckSettingValid accepts the key and value. A rejected value
				// is dropped with no exception from this setter, so a later read returns the
				// previous value or 60.
				if (CheckSettingValid(SPLIT_VISIT_TIME_KEY, value))
					SetDoublePreference(SPLIT_VISIT_TIME_KEY, value);
			}
		}

		public bool? IsSplitVisitTimeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SPLIT_VISIT_TIME_KEY);
			}
		}

		public VisitsToDisplayType VisitsToDisplayType
		{
			get
			{
				// Undefined is passed as the second argument, then any Undefined result is mapped
				// to AllVisits. The getter therefore never returns Undefined.
				var value = Utils.ParseLnEnum(
						GetStringPreference(VISITS_TO_DISPLAY_TYPE_KEY),
						VisitsToDisplayType.Undefined
					);

				if (value == VisitsToDisplayType.Undefined)
					value = VisitsToDisplayType.AllVisits;

				return value;
			}

			set
			{
				// No CheckSettingValid call here, unlike the day counts below, so any enum value
				// is written.
				SetStringPreference(VISITS_TO_DISPLAY_TYPE_KEY, Utils.EnumToLnString(value));
			}
		}

		public bool? IsVisitsToDisplayTypeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(VISITS_TO_DISPLAY_TYPE_KEY);
			}
		}

		/// <summary>
		/// No fallback: the getter returns whatever GetIntegerPreference gives, which the int? type
		/// allows to be null.
		/// </summary>
		public int? VisitsDaysBeforeNow
		{
			get
			{
				return GetIntegerPreference(VISITS_DAYS_BEFORE_NOW_KEY);
			}

			set
			{
				// Gated by CheckSettingValid; a rejected value leaves the stored count untouched.
				if (CheckSettingValid(VISITS_DAYS_BEFORE_NOW_KEY, value))
					SetIntegerPreference(VISITS_DAYS_BEFORE_NOW_KEY, value);
			}
		}

		public bool? IsVisitsDaysBeforeNowReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(VISITS_DAYS_BEFORE_NOW_KEY);
			}
		}

		/// <summary>
		/// Same rules as VisitsDaysBeforeNow, on its own key.
		/// </summary>
		public int? VisitsDaysFromNow
		{
			get
			{
				return GetIntegerPreference(VISITS_DAYS_FROM_NOW_KEY);
			}

			set
			{
				if (CheckSettingValid(VISITS_DAYS_FROM_NOW_KEY, value))
					SetIntegerPreference(VISITS_DAYS_FROM_NOW_KEY, value);
			}
		}

		public bool? IsVisitsDaysFromNowReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(VISITS_DAYS_FROM_NOW_KEY);
			}
		}

		public WarningSetting InspectionCompletionCheck
		{
			get
			{
				// Parsed with WarningSetting.Default as the second argument. The setter below is
				// gated by CheckSettingValid, like the numeric settings.
				return Utils.ParseLnEnum(
					GetStringPreference(INSPECTION_COMPLETION_CHECK),
					WarningSetting.Default
				);
			}

			set
			{
				if (CheckSettingValid(INSPECTION_COMPLETION_CHECK, value))
					SetStringPreference(INSPECTION_COMPLETION_CHECK, Utils.EnumToLnString(value));
			}
		}

		public bool? IsInspectionCompletionCheckReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(INSPECTION_COMPLETION_CHECK);
			}
		}

		public bool ChangeStatusActivitiesByOneAction
		{
			get
			{
				return GetBooleanPreference(CHANGE_STATUS_ACTIVITIES_BY_ONE_ACTION, false);
			}

			set
			{
				SetBooleanPreference(CHANGE_STATUS_ACTIVITIES_BY_ONE_ACTION, value);
			}
		}

		public bool? IsChangeStatusActivitiesByOneActionReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(CHANGE_STATUS_ACTIVITIES_BY_ONE_ACTION);
			}
		}

		public bool ConfirmCompletingActivities
		{
			get
			{
				// Passes true as the second argument, while the neighbouring activity flag passes
				// false.
				return GetBooleanPreference(CONFIRM_COMPLETING_ACTIVITIES, true);
			}

			set
			{
				SetBooleanPreference(CONFIRM_COMPLETING_ACTIVITIES, value);
			}
		}

		public bool? IsConfirmCompletingActivitiesReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(CONFIRM_COMPLETING_ACTIVITIES);
			}
		}

		public DefaultAssignmentActualTimesOption DefaultAssignmentActualTimes
		{
			get
			{
				// Enum text is read back with Current as the second argument, and writes are gated
				// by CheckSettingValid.
				return Utils.ParseLnEnum(
						GetStringPreference(DEFAULT_ASSIGNMENT_ACTUAL_TIMES),
						DefaultAssignmentActualTimesOption.Current
					);
			}

			set
			{
				if (CheckSettingValid(DEFAULT_ASSIGNMENT_ACTUAL_TIMES, value))
					SetStringPreference(DEFAULT_ASSIGNMENT_ACTUAL_TIMES, Utils.EnumToLnString(value));
			}
		}

		public bool? IsDefaultAssignmentActualTimesReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(DEFAULT_ASSIGNMENT_ACTUAL_TIMES);
			}
		}

		/// <summary>
		/// The travel start/stop and confirm-stop flags both pass false as the second argument.
		/// </summary>
		public bool EnableStartStopTravel
		{
			get
			{
				return GetBooleanPreference(ENABLE_START_STOP_TRAVEL_KEY, false);
			}

			set
			{
				SetBooleanPreference(ENABLE_START_STOP_TRAVEL_KEY, value);
			}
		}

		public bool? IsEnableStartStopTravelReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(ENABLE_START_STOP_TRAVEL_KEY);
			}
		}


		public bool ConfirmTravelStopData
		{
			get
			{
				return GetBooleanPreference(CONFIRM_TRAVEL_STOP_DATA_KEY, false);
			}

			set
			{
				SetBooleanPreference(CONFIRM_TRAVEL_STOP_DATA_KEY, value);
			}
		}

		public bool? IsConfirmTravelStopDataReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(CONFIRM_TRAVEL_STOP_DATA_KEY);
			}
		}

		/// <summary>
		/// Exposed as bool? with true as the second argument.
		/// </summary>
		public bool? ShowAcceptDeclineButtonsInAgenda
		{
			get
			{
				return GetBooleanPreference(SHOW_ACCEPT_DECLINE_BUTTONS_IN_AGENDA_KEY, true);
			}
			set
			{
				SetBooleanPreference(SHOW_ACCEPT_DECLINE_BUTTONS_IN_AGENDA_KEY, value);
			}
		}

		public bool? IsShowAcceptDeclineButtonsInAgendaReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SHOW_ACCEPT_DECLINE_BUTTONS_IN_AGENDA_KEY);
			}
		}


		public bool? ShowDatabasePassword
		{
			get
			{
				return GetBooleanPreference(SHOW_DATABASE_PASSWORD_KEY, true);
			}

			set
			{
				SetBooleanPreference(SHOW_DATABASE_PASSWORD_KEY, value);
			}
		}

		public bool? ShowCompletedActivitiesBeforeReport
		{
			get
			{
				return GetBooleanPreference(SHOW_COMPLETED_ACTIVITIES_BEFORE_REPORT_KEY, true);
			}

			set
			{
				SetBooleanPreference(SHOW_COMPLETED_ACTIVITIES_BEFORE_REPORT_KEY, value);
			}
		}

		public bool? IsShowCompletedActivitiesBeforeReportReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SHOW_COMPLETED_ACTIVITIES_BEFORE_REPORT_KEY);
			}
		}

		public VisitReportContentType VisitReportContent
		{
			get
			{
				// Same two-step pattern as VisitsToDisplayType: an Undefined result after parsing
				// becomes CompletedActivitiesOrder.
				var value = Utils.ParseLnEnum(
						GetStringPreference(VISIT_REPORT_CONTENT_KEY),
						VisitReportContentType.Undefined
					);

				if (value == VisitReportContentType.Undefined)
					value = VisitReportContentType.CompletedActivitiesOrder;

				return value;
			}

			set
			{
				SetStringPreference(VISIT_REPORT_CONTENT_KEY, Utils.EnumToLnString(value));
			}
		}

		public bool? IsVisitReportContentReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(VISIT_REPORT_CONTENT_KEY);
			}
		}

		public bool? AllowAssignmentsOtherEngineersInVisitReport
		{
			get
			{
				return GetBooleanPreference(ALLOW_ASSIGNMENTS_OTHER_ENGINEERS_IN_VISIT_REPORT, false);
			}

			set
			{
				SetBooleanPreference(ALLOW_ASSIGNMENTS_OTHER_ENGINEERS_IN_VISIT_REPORT, value);
			}
		}

		public bool? IsAllowAssignmentsOtherEngineersInVisitReportReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(ALLOW_ASSIGNMENTS_OTHER_ENGINEERS_IN_VISIT_REPORT);
			}
		}

		public int? HoursWeeksBefore
		{
			get
			{
				var value = GetIntegerPreference(HOURS_WEEKS_BEFORE_KEY);
				// A null from GetIntegerPreference becomes 1, so this getter never returns null
				// despite its int? type.
				return value != null ? value : 1;
			}

			set
			{
				// Gated by CheckSettingValid, as is HoursWeeksAfter below.
				if (CheckSettingValid(HOURS_WEEKS_BEFORE_KEY, value))
					SetIntegerPreference(HOURS_WEEKS_BEFORE_KEY, value);
			}
		}

		public bool? IsHoursWeeksBeforeReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(HOURS_WEEKS_BEFORE_KEY);
			}
		}

		public int? HoursWeeksAfter
		{
			get
			{
				var value = GetIntegerPreference(HOURS_WEEKS_AFTER_KEY);
				// Same fallback of 1 as HoursWeeksBefore.
				return value != null ? value : 1;
			}

			set
			{
				if (CheckSettingValid(HOURS_WEEKS_AFTER_KEY, value))
					SetIntegerPreference(HOURS_WEEKS_AFTER_KEY, value);
			}
		}

		public bool? IsHoursWeeksAfterReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(HOURS_WEEKS_AFTER_KEY);
			}
		}

		public bool MustAutoDownloadSerialHistory
		{
			get
			{
				return GetBooleanPreference(SERIAL_HISTORY_MUST_AUTO_DOWNLOAD_KEY, false);
			}

			set
			{
				SetBooleanPreference(SERIAL_HISTORY_MUST_AUTO_DOWNLOAD_KEY, value);
			}
		}

		public bool? IsMustAutoDownloadSerialHistoryReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_MUST_AUTO_DOWNLOAD_KEY);
			}
		}

		public int? SerialHistoryPeriodValue
		{
			get
			{
				var value = GetIntegerPreference(SERIAL_HISTORY_PERIOD_VALUE_KEY);
				// Falls back to 3. With the Month unit fallback below, GetSerialHistoryStartDate
				// goes back three months when neither key is stored.
				return value != null ? value : 3;
			}

			set
			{
				if (CheckSettingValid(SERIAL_HISTORY_PERIOD_VALUE_KEY, value))
					SetIntegerPreference(SERIAL_HISTORY_PERIOD_VALUE_KEY, value);
			}
		}

		public bool? IsSerialHistoryPeriodValueReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_PERIOD_VALUE_KEY);
			}
		}

		/// <summary>
		/// The unit is read with Month as the second argument, and its setter writes any enum value
		/// without a CheckSettingValid gate.
		/// </summary>
		public SerialHistoryPeriodUnit SerialHistoryPeriodUnit
		{
			get
			{
				return Utils.ParseLnEnum(
						GetStringPreference(SERIAL_HISTORY_PERIOD_UNIT_KEY),
						SerialHistoryPeriodUnit.Month
					);
			}

			set
			{
				SetStringPreference(SERIAL_HISTORY_PERIOD_UNIT_KEY, Utils.EnumToLnString(value));
			}
		}

		public bool? IsSerialHistoryPeriodUnitReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_PERIOD_UNIT_KEY);
			}
		}
		
		public int? SerialHistoryManualDownloadPeriodValue
		{
			get
			{
				var value = GetIntegerPreference(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_VALUE_KEY);
				// Falls back to 6, so with the Month unit fallback the manual download window
				// starts six months back.
				return value != null ? value : 6;
			}

			set
			{
				if (CheckSettingValid(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_VALUE_KEY, value))
					SetIntegerPreference(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_VALUE_KEY, value);
			}
		}

		public bool? IsSerialHistoryManualDownloadPeriodValueReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_VALUE_KEY);
			}
		}

		public SerialHistoryPeriodUnit SerialHistoryManualDownloadPeriodUnit
		{
			get
			{
				return Utils.ParseLnEnum(
						GetStringPreference(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_UNIT_KEY),
						SerialHistoryPeriodUnit.Month
					);
			}

			set
			{
				SetStringPreference(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_UNIT_KEY, Utils.EnumToLnString(value));
			}
		}

		public bool? IsSerialHistoryManualDownloadPeriodUnitReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_MANUAL_DOWNLOAD_PERIOD_UNIT_KEY);
			}
		}
		
		public int? SerialHistoryCleanupPeriodValue
		{
			get
			{
				var value = GetIntegerPreference(SERIAL_HISTORY_CLEAUNUP_PERIOD_VALUE_KEY);
				// Falls back to 1. With the Year unit fallback below, the cleanup start date is
				// one year back.
				return value != null ? value : 1;
			}

			set
			{
				if (CheckSettingValid(SERIAL_HISTORY_CLEAUNUP_PERIOD_VALUE_KEY, value))
					SetIntegerPreference(SERIAL_HISTORY_CLEAUNUP_PERIOD_VALUE_KEY, value);
			}
		}

		public bool? IsSerialHistoryCleanupPeriodValueReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_CLEAUNUP_PERIOD_VALUE_KEY);
			}
		}

		public SerialHistoryPeriodUnit SerialHistoryCleanupPeriodUnit
		{
			get
			{
				// The only unit getter here whose second argument is Year rather than Month.
				return Utils.ParseLnEnum(
						GetStringPreference(SERIAL_HISTORY_CLEAUNUP_PERIOD_UNIT_KEY),
						SerialHistoryPeriodUnit.Year
					);
			}

			set
			{
				SetStringPreference(SERIAL_HISTORY_CLEAUNUP_PERIOD_UNIT_KEY, Utils.EnumToLnString(value));
			}
		}	

		public bool? IsSerialHistoryCleanupPeriodUnitReadonly
		{
			get
			{
				return GetIsPreferenceReadonly(SERIAL_HISTORY_CLEAUNUP_PERIOD_UNIT_KEY);
			}
		}

		/// <summary>
		/// Automatic window. It reads the value and unit properties rather than raw preferences, so
		/// their fallbacks apply when nothing is stored.
		/// </summary>
		public DateTime GetSerialHistoryStartDate()
		{
			return GetSerialHistoryStartDate(SerialHistoryPeriodValue, SerialHistoryPeriodUnit);
		}

		public DateTime GetSerialHistoryManualDownloadStartDate()
		{
			return GetSerialHistoryStartDate(SerialHistoryManualDownloadPeriodValue, SerialHistoryManualDownloadPeriodUnit);
		}

		public DateTime GetSerialHistoryCleanupStartDate()
		{
			return GetSerialHistoryStartDate(SerialHistoryCleanupPeriodValue, SerialHistoryCleanupPeriodUnit);
		}

		/// <summary>
		/// Shared by the three public wrappers. It takes the GetUtcToday value and steps it back by
		/// the count in the given unit.
		/// </summary>
		private DateTime GetSerialHistoryStartDate(int? periodValue, SerialHistoryPeriodUnit periodUnit)
		{
			// Every path begins from the value of DateTimeUtils.GetUtcToday, so the result's time
			// of day and kind come from that helper.
			var serialHistoryStartDate = DateTimeUtils.GetUtcToday();

			// A null or non-positive count leaves the date as returned by GetUtcToday. For
			// example, 0 or -2 yields that value unchanged instead of a future date.
			var val = periodValue ?? 0;
			if (val > 0)
			{
				// A unit other than Year, Month or Day matches no case and also leaves the date
				// unchanged.
				switch (periodUnit)
				{
					case SerialHistoryPeriodUnit.Year:
						// AddYears from a 29 February lands on 28 February in a non-leap target
						// year.
						serialHistoryStartDate = serialHistoryStartDate.AddYears(-val);
						break;
					case SerialHistoryPeriodUnit.Month:
						// AddMonths keeps the day where it can and clamps to the end of a shorter
						// month. For example, day 31 minus one month into a 30-day month gives day
						// 30.
						serialHistoryStartDate = serialHistoryStartDate.AddMonths(-val);
						break;
					case SerialHistoryPeriodUnit.Day:
						// With val 10 this steps back exactly ten calendar days.
						serialHistoryStartDate = serialHistoryStartDate.AddDays(-val);
						break;
				}
			}

			return serialHistoryStartDate;
		}

		/// <summary>
		/// Static, so it always reads the object exposed by AppCore.ProfileEnvironmentSettings
		/// rather than any particular instance of this class.
		/// </summary>
		public static ReadableIdentifierType EntityReadableIdentifierType(string entityType)
		{
			// This starting value is returned for any entity name not listed below, and whenever
			// the matching family flag is not true.
			var preference = ReadableIdentifierType.OraclePartNumber;

			switch (entityType)
			{
				case EntityName.ITEM:
				case EntityName.TOOL_ITEM:
					// == true treats a null flag like false, so an unset flag keeps the starting
					// value instead of the stored identifier type.
					if (AppCore.ProfileEnvironmentSettings.HasItemSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.ItemSpecificReadableIdentifier;
					break;
				case EntityName.LABOR_TYPE:
					if (AppCore.ProfileEnvironmentSettings.HasLaborTypeSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.LaborTypeSpecificReadableIdentifier;
					break;
				case EntityName.SERVICE_TASK:
					if (AppCore.ProfileEnvironmentSettings.HasServiceTaskSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.ServiceTaskSpecificReadableIdentifier;
					break;
				// Serialized entities ignore every flag and always get the serial-number member.
				case EntityName.SERIALIZED_ITEM:
				case EntityName.SERIALIZED_ITEM_CODE_DESCRIPTION:
				case EntityName.TOOLS_BY_TOOL_TYPE:
					preference = ReadableIdentifierType.OracleSerialNumber;
					break;
			}

			return preference;
		}

		/// <summary>
		/// Mirrors EntityReadableIdentifierType case by case but starts from null. Unlisted entity
		/// names, and listed families whose flag is not true, get no separator.
		/// </summary>
		public static string EntityReadableIdentifierSeparator(string entityType)
		{
			string preference = null;

			switch (entityType)
			{
				case EntityName.ITEM:
				case EntityName.TOOL_ITEM:
					if (AppCore.ProfileEnvironmentSettings.HasItemSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.ItemSpecificReadableIdentifierSeparator;
					break;

				case EntityName.LABOR_TYPE:
					if (AppCore.ProfileEnvironmentSettings.HasLaborTypeSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.LaborTypeSpecificReadableIdentifierSeparator;
					break;

				case EntityName.SERVICE_TASK:
					if (AppCore.ProfileEnvironmentSettings.HasServiceTaskSpecificReadableIdentifier == true)
						preference = AppCore.ProfileEnvironmentSettings.ServiceTaskSpecificReadableIdentifierSeparator;
					break;

				// These entities read the item separator without checking
				// HasItemSpecificReadableIdentifier, so they get it even when the item family flag
				// is off.
				case EntityName.SERIALIZED_ITEM:
				case EntityName.SERIALIZED_ITEM_CODE_DESCRIPTION:
				case EntityName.TOOLS_BY_TOOL_TYPE:
					// For the moment we consider same config as per items
					preference = AppCore.ProfileEnvironmentSettings.ItemSpecificReadableIdentifierSeparator;
					break;
			}

			return preference;
		}
		#endregion
	}
}
