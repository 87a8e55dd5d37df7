/*
 * Declares string constants for feature names, in addition to those inherited from
 * CommonBackendFeatures, so code can refer to each feature through a named constant instead of
 * repeating the literal text. The class holds no state and no methods. Every member declared here
 * is a public const string whose value is a PascalCase feature name.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core
{
    /// <summary>
    /// Because these are const fields, their values are copied into any assembly compiled against
    /// them, so a changed value takes effect there only after that code is rebuilt.
    /// </summary>
    public class BackendFeatures : CommonBackendFeatures
    {
        // Consts
        public const String ACTIVITY_APPOINTMENT = "ActivityAppointment";
        /// <summary>
        /// The constants are grouped roughly by name but not strictly sorted, so find a name by
        /// searching rather than by its position.
        /// </summary>
        public const String ADDRESS_COUNTRY_PHONE = "AddressCountryPhone";
        public const String ASSIGNMENT_DEFAULT_ACTUAL_TIMES_OPTIONS = "AssignmentDefaultActualTimesOptions";
        public const String ATTACH_DOCUMENTS_TO_CALL = "AttachDocumentsToCall";
        public const String BENCH_STOCK = "BenchStock";
        public const String CHANGE_STATUS_OF_ALL_ACTIVITIES_BY_ONE_ACTION = "ChangeStatusOfAllActivitiesByOneAction";
        public const String CHECK_INVENTORY_OF_USED_MATERIAL = "CheckInventoryOfUsedMaterial";
        public const String COMPLETE_ACTIVITY_MESSAGE = "CompleteActivityMessage";
        public const String COMPLETE_ACTIVITY_MESSAGE_SETTING = "CompleteActivityMessageSetting";
        public const String CREATE_SERIAL_WITH_LOCATION_ADDRESS = "CreateSerialWithLocationAddress";
        public const String DISPLAY_ALL_CONTACT_PHONENUMBERS = "DisplayAllContactPhoneNumbers";
        /// <summary>
        /// The value drops the leading "Display" of the constant's name; comparisons use the value
        /// text "VisitsForSpecificPeriod", not a form derived from the name.
        /// </summary>
        public const String DISPLAY_VISITS_FOR_SPECIFIC_PERIOD = "VisitsForSpecificPeriod";
        public const String EASY_NAVIGATION_TO_ITEM_SERIAL_INFORMATION = "EasyNavigationToItemSerialInformation";
        public const String EXTENDED_ITEM_DESCRIPTION = "ExtendedItemDescription";
        public const String EXTERNAL_NOTES = "ExternalNotes";
        public const String FROM_CUSTOMERS_INVENTORY = "FromCustomersInventory";
        public const String IN_USE_BY_CONTACT = "InUseByContact";
        public const String INITIAL_FEATURE = "InitialFeature";
        public const String INSPECTION_COMPLETION_CHECK = "InspectionCompletionCheck";
        public const String INSTALLATION_GROUP_CONTACTS = "InstallationGroupContacts";
        public const String INSTALLATION_GROUPS = "InstallationGroups";
        public const String ITEM_SIGNALS = "ItemSignals";
        public const String ITEM_TYPE_SERVICE = "ItemTypeService";
        public const String MATERIAL_COST_CARRIER = "MaterialCostCarrier";
        public const String MATERIAL_SOURCE_AUTHORIZATION = "MaterialSourceAuthorization";
        public const String PERFORMANCE_IMPROVEMENTS = "PerformanceImprovements";
        public const String PERSONAL_TRAVEL_DISTANCE = "PersonalTravelDistance";
        public const String PHYSICAL_BREAKDOWN = "PhysicalBreakdown";
        public const String PRICING_INFORMATION = "PricingInformation";
        public const String RENTAL_AGREEMENTS = "RentalAgreements";
        public const String REPAIRABLE_ITEM = "RepairableItem";
        /// <summary>
        /// This entry and the three after it break the alphabetical run of the surrounding names;
        /// their position here has no effect on their values.
        /// </summary>
        public const String PROBLEM_SOLUTION_TEXTS = "ProblemSolutionTexts";
        public const String ONE_VISIT_REPORT_FOR_MULTIPLE_ENGINEERS = "OneVisitReportForMultipleEngineers";
        public const String OPTIONAL_SIGNING_OF_VISIT_REPORT = "OptionalSigningOfVisitReport";
        public const String ORDERED_MATERIALS = "OrderedMaterials";

        public const String SERIAL_HISTORY_NOTES = "SerialHistoryNotes";
        public const String SERIAL_HISTORY_OTHER_COST = "SerialHistoryOtherCost";
        public const String SERIAL_INSTALLATION_TIME = "SerialInstallationTime";
        public const String SPECIFY_INSTALLATION_GROUP = "SpecifyInstallationGroup";
        /// <summary>
        /// The value reads "SortFilterOptionDocumentWindows", with a singular Option, whereas the
        /// name says OPTIONS; only the value text matters where it is compared.
        /// </summary>
        public const String SORT_FILTER_OPTIONS_DOCUMENT_WINDOWS = "SortFilterOptionDocumentWindows";
        public const String SPLIT_VISIT_SETTINGS = "SplitVisitSettings";
        public const String START_STOP_TRAVEL = "StartStopTravel";
        public const String TIME_ZONE_IN_HOURS_ACCOUNTING = "TimeZoneInHoursAccounting";
        public const String UNCONFIRMED_USED_MATERIALS_FROM_AND_TO_WAREHOUSE = "UnconfirmedUsedMaterialsFromAndToWarehouse";
        public const String UPDATE_PHYSICAL_BREAKDOWN_BY_SERVICE_ORDER_MATERIAL = "UpdatePhysicalBreakdownByServiceOrderMaterial";
        /// <summary>
        /// The value is "VisitTextsView", with a singular Visit, while the name starts with VISITS.
        /// </summary>
        public const String VISITS_TEXTS_VIEW = "VisitTextsView";
        public const String WAREHOUSE_ITEM_INVENTORY = "WarehouseItemInventory";
        public const String ZERO_TRAVEL_TIME = "ZeroTravelTime";
    }
}
