/*
 * Defines the feature flag keys for the mobile service as string constants on a class derived from
 * CommonFeatures. Any public static members of CommonFeatures can also be reached through
 * Features. The class holds no state or logic. Each constant only gives a compile-time name to the
 * string that is the actual key.
 */
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core
{
    /// <summary>
    /// Mobile service specific feature flags.
    /// </summary>
    public class Features : CommonFeatures
    {
        /// <summary>
        /// These are const fields, so the compiler copies their values into every caller at build
        /// time. If a value changes, any assembly that uses it must be rebuilt, or it keeps sending
        /// the old key.
        /// </summary>
        public const string ACTIVITY_APPOINTMENT = "ActivityAppointment";
        public const string ADD_SERIAL = "AddSerial";
        public const string ASSIGNMENT_ACTUAL_TRAVEL_TIMES = "AssignmentActualTravelTimes";
        public const string ASSIGNMENT_DEFAULT_ACTUAL_TIMES_OPTIONS = "AssignmentDefaultActualTimesOptions";
        public const string ATTACH_DOCUMENTS_TO_CALL = "AttachDocumentsToCall";
        public const string BENCH_STOCK = "BenchStock";
        public const string CHANGE_STATUS_OF_ALL_ACTIVITIES_BY_ONE_ACTION = "ChangeStatusOfAllActivitiesByOneAction";
        public const string CHECK_INVENTORY_OF_USED_MATERIAL = "CheckInventoryOfUsedMaterial";
        public const string COMPLETE_ACTIVITY_MESSAGE = "CompleteActivityMessage";
        /// <summary>
        /// This is a separate key from COMPLETE_ACTIVITY_MESSAGE. The two strings differ only by
        /// the "Setting" suffix, so checking one flag never covers the other.
        /// </summary>
        public const string COMPLETE_ACTIVITY_MESSAGE_SETTING = "CompleteActivityMessageSetting";
        public const string CREATE_SERIAL_WITH_LOCATION_ADDRESS = "CreateSerialWithLocationAddress";
        public const string DISPLAY_ALL_CONTACT_PHONENUMBERS = "DisplayAllContactPhoneNumbers";
        public const string DISPLAY_VISITS_FOR_SPECIFIC_PERIOD = "DisplayVisitsForSpecificPeriod";
        public const string EASY_NAVIGATION_TO_ITEM_SERIAL_INFORMATION = "EasyNavigationToItemSerialInformation";
        /// <summary>
        /// The key spells out "OnItemByBusinessPartner", while the identifier abbreviates it. Code
        /// that reads the raw string must match this value, not the constant's name.
        /// </summary>
        public const string EXPIRY_DATE_ITEM_BY_BP = "ExpiryDateOnItemByBusinessPartner";
        public const string EXTENDED_ITEM_DESCRIPTION = "ExtendedItemDescription";
        public const string FROM_CUSTOMERS_INVENTORY = "FromCustomersInventory";
        public const string IN_USE_BY_CONTACT = "InUseByContact";
        public const string INSPECTION_COMPLETION_CHECK = "InspectionCompletionCheck";
        public const string INSTALLATION_GROUP_CONTACTS = "InstallationGroupContacts";
        public const string INSTALLATION_VIEW = "InstallationView";
        public const string INTERRUPTED_ORDER = "InterruptedOrder";
        /// <summary>
        /// The order of declaration has no effect, because constants are only looked up by name.
        /// </summary>
        public const string LIST_BOX_PERFORMANCE = "ListBoxPerformance";
        public const string ITEM_SIGNALS = "ItemSignals";
        public const string ITEM_TYPE_SERVICE = "ItemTypeService";
        public const string MATERIAL_COST_CARRIER = "MaterialCostCarrier";
        public const string MATERIAL_SOURCE_AUTHORIZATION = "MaterialSourceAuthorization";
        public const string ONE_VISIT_REPORT_FOR_MULTIPLE_ENGINEERS = "OneVisitReportForMultipleEngineers";
        public const string OPTIONAL_SIGNING_OF_VISIT_REPORT = "OptionalSigningOfVisitReport";
        public const string ORDERED_MATERIALS = "OrderedMaterials";
        public const string PERSONAL_TRAVEL_DISTANCE = "PersonalTravelDistance";
        public const string PHYSICAL_BREAKDOWN = "PhysicalBreakdown";
        public const string PRICING_INFORMATION = "PricingInformation";
        public const string PROBLEM_SOLUTION_TEXTS = "ProblemSolutionTexts";
        public const string RENTAL_AGREEMENTS = "RentalAgreements";
        public const string REPAIRABLE_ITEM = "RepairableItem";
        /// <summary>
        /// The stored key is "SalesAndServicePrice" with "And". A lookup built from the
        /// identifier's words would not match it.
        /// </summary>
        public const string SALES_SERVICE_PRICE = "SalesAndServicePrice";
        public const string SERIAL_HISTORY_NOTES = "SerialHistoryNotes";
        public const string SERIAL_HISTORY_OTHER_COST = "SerialHistoryOtherCost";
        public const string SERIAL_INSTALLATION_TIME = "SerialInstallationTime";
        public const string SERIALIZED_ITEM_OWNER = "SerializedItemOwner";
        public const string SERIALIZED_ITEM_PICTURE = "SerializedItemPicture";
        /// <summary>
        /// The key uses the singular "Option", while the identifier says OPTIONS. Only the string
        /// value matters to anything that compares keys.
        /// </summary>
        public const string SORT_FILTER_OPTIONS_DOCUMENT_WINDOWS = "SortFilterOptionDocumentWindows";
        public const string SPECIFY_INSTALLATION_GROUP = "SpecifyInstallationGroup";
        public const string SPLIT_VISIT_SETTINGS = "SplitVisitSettings";
        public const string START_STOP_TRAVEL = "StartStopTravel";
        public const string TECHNICAL_CONTACT = "TechnicalContact";
        public const string TEXT_COST_LINES = "TextCostLines";
        public const string TIME_ZONE_IN_HOURS_ACCOUNTING = "TimeZoneInHoursAccounting";
        public const string UNCONFIRMED_USED_MATERIALS_FROM_AND_TO_WAREHOUSE = "UnconfirmedUsedMaterialsFromAndToWarehouse";
        public const string UPDATE_PHYSICAL_BREAKDOWN_BY_SERVICE_ORDER_MATERIAL = "UpdatePhysicalBreakdownByServiceOrderMaterial";
        /// <summary>
        /// The identifier says VISITS but the key says "Visit". Keep the string as it is if other
        /// code compares against it.
        /// </summary>
        public const string VISITS_TEXTS_VIEW = "VisitTextsView";
        public const string WAREHOUSE_ITEM_INVENTORY = "WarehouseItemInventory";
        /// <summary>
        /// Adding a flag means adding one more const here. Its string must not repeat any key
        /// above, because two names with the same value would switch the same feature.
        /// </summary>
        public const string ZERO_TRAVEL_TIME = "ZeroTravelTime";
    }
}
