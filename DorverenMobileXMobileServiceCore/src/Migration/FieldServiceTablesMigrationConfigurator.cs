/*
 * Describes the upgrade path of an app-specific database as plain data. MigrationStepsProvider
 * builds a new list of MigrationStep entries, and GetLatestDatabaseVersion returns the constant
 * 88. Each entry is tagged through the DatabaseType property, whose getter returns
 * DatabaseType.AppSpecific and whose setter does nothing. Upgrade routines are passed as method
 * groups from FieldServiceTablesMigrationSteps, and table lists name entity types, so whatever
 * consumes IMigrationConfigurator decides when and how they run. The class keeps no state of its
 * own, so its members can be called in any order.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Migration;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Migration
{
    /// <summary>
    /// Supplies the ordered upgrade steps and the newest version for the field-service database.
    /// Everything here is fixed data: no step runs and no database is opened in this class; it only
    /// describes what should happen at each version.
    /// </summary>
    public class FieldServiceTablesMigrationConfigurator : IMigrationConfigurator
    {
        /// <summary>
        /// Each entry passes the database type, a name, a target version, an optional second name,
        /// an optional upgrade routine and an optional list of tables to refresh, in that order.
        /// Several entries leave the routine null and only carry names and tables, and several
        /// leave the table list null and only carry a routine, so either part may be absent on its
        /// own. Entries whose first name is null still carry a version and a routine.
        /// </summary>
        public List<MigrationStep> MigrationStepsProvider()
        {
            // Entries are listed in non-decreasing order of their third argument, which is the
            // version that counts; the number in the comment above an entry can differ from it by
            // one, as with InterruptedOrder at 4. Some versions are shared by two entries, such as
            // 2, 8, 16 and 20, while numbers such as 3, 10, 11, 44, 79 and 81 have no entry. Table
            // names built with nameof are checked against the entity types at compile time, but
            // later entries pass plain strings like "ServiceType" that are not checked.
            // UpdateLabels is referenced at many different versions.
            var migrationSteps = new List<MigrationStep>
            {
                // MultiSite = 2
                new MigrationStep(DatabaseType, "MultiSite", 2, null, FieldServiceTablesMigrationSteps.AddMultiSiteTables, new List<string>
                {
                    nameof(ItemByBusinessPartner),
                    nameof(ItemByBusinessPartnerByOfficeOrSite),
                    nameof(ItemByOfficeOrSite),
                    nameof(ItemBySite),
                }),
                new MigrationStep(DatabaseType, "MultiSite", 2, null, FieldServiceTablesMigrationSteps.UpdateMultiSiteRelatedTableChanges, new List<string>
                {
                    nameof(Warehouse),
                    nameof(ServiceOrder),
                    nameof(MaterialCost)
                }),

                // InterruptedOrder = 3
                new MigrationStep(DatabaseType, "InterruptedOrder", 4, null, FieldServiceTablesMigrationSteps.AddInterruptedToServiceOrderTable, new List<string>
                {
                    nameof(ServiceOrder)
                }),

                // SerializedItemOwner = 4
                new MigrationStep(DatabaseType, "SerializedItemOwner", 5, null, FieldServiceTablesMigrationSteps.AddOwnerCodeToSerializedItemTable, new List<string>
                {
                    nameof(SerializedItem)
                }),

                // SerializedItemPicture = 5
                new MigrationStep(DatabaseType, "SerializedItemPicture", 6, null, FieldServiceTablesMigrationSteps.AddPictureToItemAndSerialTable, new List<string>
                {
                    nameof(Item),
                    nameof(SerializedItem)
                }),

                // TechnicalContact = 6
                new MigrationStep(DatabaseType, "TechnicalContact", 7, null, FieldServiceTablesMigrationSteps.AddTechnicalContactToSerializedItemTable, new List<string>
                {
                    nameof(Item),
                    nameof(SerializedItem)
                }),

                // ExpiryDateOnItemByBusinessPartner = 7
                new MigrationStep(DatabaseType, "ExpiryDateOnItemByBusinessPartner", 8, null, FieldServiceTablesMigrationSteps.AddExpiryDateToItemByBusinessPartner, new List<string>
                {
                    nameof(ItemByBusinessPartner)
                }),

                // ExpiryDateOnItemByBusinessPartner = 7
                new MigrationStep(DatabaseType, "ExpiryDateOnItemByBusinessPartner", 8, null, FieldServiceTablesMigrationSteps.AddOrderDateToServiceOrder, new List<string>
                {
                    nameof(ServiceOrder)
                }),

                // Labels = 8
                new MigrationStep(DatabaseType, "UpdateLabels", 9, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // InstallationView = 11
                new MigrationStep(DatabaseType, "InstallationView", 12, null, FieldServiceTablesMigrationSteps.DownSyncParameters, new List<string>
                {
                    nameof(Parameter),
                    nameof(Parameter)
                }),

                // Labels = 12
                new MigrationStep(DatabaseType, "UpdateLabels", 13, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // Labels = 13
                new MigrationStep(DatabaseType, "UpdateLabels", 14, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // Labels = 14
                new MigrationStep(DatabaseType, "UpdateLabels", 15, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // InstallationView = 15
                new MigrationStep(DatabaseType, "InstallationView", 16, "InstallationGroups", FieldServiceTablesMigrationSteps.AddInstallationView, new List<string>
                {
                    nameof(InstallationGroup),
                    nameof(Installation)
                }),

                // SerialItem = 15
                new MigrationStep(DatabaseType, "AddSerial", 16, null, FieldServiceTablesMigrationSteps.AddTransactionalSerializedItem, new List<string>
                {
                    nameof(SerializedItem)
                }),

                // SalesAndServicePrice = 16
                new MigrationStep(DatabaseType, "SalesAndServicePrice", 17, null, FieldServiceTablesMigrationSteps.AddSalesAndServicePriceToItem, new List<string>
                {
                    nameof(Item),
                    nameof(ItemByOfficeOrSite)
                }),

                // Labels = 17
                new MigrationStep(DatabaseType, "UpdateLabels", 18, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // Labels = 18
                new MigrationStep(DatabaseType, "UpdateLabels", 19, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // WarehouseItemInventory = 19
                new MigrationStep(DatabaseType, "WarehouseItemInventory", 20, nameof(WarehouseItemInventory), null, new List<string>
                {
                    nameof(WarehouseItemInventory)
                }),
                // PricingInformation = 19
                new MigrationStep(DatabaseType, "PricingInformation", 20, "PricingInformation", null, null),

                // ListBoxPerformance = 20
                new MigrationStep(DatabaseType, "ListBoxPerformance", 21, null, FieldServiceTablesMigrationSteps.AddIndexToItemDescription, null),

                // Labels = 21
                new MigrationStep(DatabaseType, "UpdateLabels", 22, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // TextCostLines = 22
                new MigrationStep(DatabaseType, "TextCostLines", 23, "SalesRepresentative", FieldServiceTablesMigrationSteps.AddTextToMaterialCost, new List<string>
                {
                    nameof(MaterialCost)
                }),

                // SalesRepresentative = 23
                new MigrationStep(DatabaseType, "SalesRepresentative", 24, "SalesRepresentative", FieldServiceTablesMigrationSteps.AddSalesRepresentativeToServiceOrder, new List<string>
                {
                    nameof(ServiceOrder)
                }),

                // SerialInstallationTime = 24
                new MigrationStep(DatabaseType, "SerialInstallationTime", 25, "SerialInstallationTime", FieldServiceTablesMigrationSteps.AddInstallationTimeToSerializedItem, new List<string>
                {
                    nameof(SerializedItem)
                }),

                // RepairableItem = 25
                new MigrationStep(DatabaseType, "RepairableItem", 26, "RepairableItem", FieldServiceTablesMigrationSteps.AddIsRepairableToItem, new List<string>
                {
                    nameof(Item)
                }),

                // ActivityAppointment = 26
                new MigrationStep(DatabaseType, "ActivityAppointment", 27, "ActivityAppointment", FieldServiceTablesMigrationSteps.AddAppointmentToActivity, new List<string>
                {
                    nameof(Activity)
                }),

                // Labels = 27
                new MigrationStep(DatabaseType, "UpdateLabels", 28, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // Labels = 28
                new MigrationStep(DatabaseType, "UpdateLabels", 29, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // Labels = 29
                new MigrationStep(DatabaseType, "UpdateLabels", 30, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // DisplayVisitsForSpecificPeriod = 30
                new MigrationStep(DatabaseType, "DisplayVisitsForSpecificPeriod", 31, "VisitsForSpecificPeriod", null, null),

                // GlobalAppSettings = 31
                new MigrationStep(DatabaseType, "GlobalAppSettings", 32, null, null, new List<string>
                {
                    nameof(Parameter)
                }),

                // ZeroTravelTime = 32
                new MigrationStep(DatabaseType, "ZeroTravelTime", 33, "ZeroTravelTime", null, null),

                // ReviseEntityIndexes = 33
                new MigrationStep(DatabaseType, null, 34, null, FieldServiceTablesMigrationSteps.ReviseEntityIndexes, null),

                // PhysicalBreakdown = 34
                new MigrationStep(DatabaseType, "PhysicalBreakdown", 35, nameof(PhysicalBreakdown), FieldServiceTablesMigrationSteps.AddPhysicalBreakdownTable, new List<string>
                    {
                        nameof(PhysicalBreakdown)
                    }),

                // PrimaryKey for InstallationGroup = 35
                new MigrationStep(DatabaseType, null, 36, null, FieldServiceTablesMigrationSteps.AddInstallationGroupPk, null),

                // HistoryAndObjectNotes = 36
                new MigrationStep(DatabaseType, null, 37, null, FieldServiceTablesMigrationSteps.MigrateNotesToActivityNotes, null),

                // SerialHistoryNotes = 37
                new MigrationStep(DatabaseType, "SerialHistoryNotes", 38, "SerialHistoryNotes", FieldServiceTablesMigrationSteps.AddSerialHistoryNoteTable, new List<string>
                {
                    nameof(SerialHistory_Note)
                }),

                // Country Telephone = 38
                new MigrationStep(DatabaseType, null, 39, null, FieldServiceTablesMigrationSteps.AddCountryTelephoneToAddress, new List<string>
                {
                    nameof(Address)
                }),

                // OrderedMaterials = 39
                new MigrationStep(DatabaseType, "OrderedMaterials", 40, "OrderedMaterials", null, new List<string>
                {
                    nameof(Carrier),
                    nameof(ServiceOrder),
                    nameof(ServiceInventoryOrder),
                }),

                // OrderedMaterials = 40
                new MigrationStep(DatabaseType, "OrderedMaterials", 41, "OrderedMaterials", null, new List<string>
                {
                    nameof(OrderedMaterialServiceOrder),
                    nameof(Address)
                }),

                // MaterialCostCarrier = 41
                new MigrationStep(DatabaseType, "MaterialCostCarrier", 42, "MaterialCostCarrier", FieldServiceTablesMigrationSteps.AddCarrierToServiceOrderAndMaterialCost, new List<string>
                {
                    nameof(ServiceOrder)
                }),

                // InspectionCompletionCheck = 42
                new MigrationStep(DatabaseType, "InspectionCompletionCheck", 43, "InspectionCompletionCheck", null, null),

                // ExternalNotes = 44
                new MigrationStep(DatabaseType, "ExternalNotes", 45, "ExternalNotes", FieldServiceTablesMigrationSteps.AddIsExternalNoteToActivityNote, new List<string>
                {
                    nameof(ActivityNote)
                }),

                // ExternalNotes = 45
                new MigrationStep(DatabaseType, "ExternalNotes", 46, "ExternalNotes", FieldServiceTablesMigrationSteps.AddIsExternalNoteToSerialHistoryNote, null),

                // SplitVisitSettings = 46
                new MigrationStep(DatabaseType, "SplitVisitSettings", 47, "SplitVisitSettings", null, null),

                // PerformanceImprovements = 47
                new MigrationStep(DatabaseType, "PerformanceImprovements", 48, "PerformanceImprovements", null, new List<string>
                {
                    nameof(ServiceInventoryOrder)
                }),

                // PersonalTravelDistance = 48
                new MigrationStep(DatabaseType, "PersonalTravelDistance", 49, "PersonalTravelDistance", null, null),

                // BenchStockAsInitialFeature = 49
                new MigrationStep(DatabaseType, null, 50, null, FieldServiceTablesMigrationSteps.AddBenchStockAsInitialFeature, null),

                // BenchStock = 50
                new MigrationStep(DatabaseType, "BenchStock", 51, "BenchStock", null, new List<string>
                {
                    nameof(WarehouseItem),
                    nameof(ServiceInventoryOrder),
                }),

                // PerformanceImprovements = 51
                new MigrationStep(DatabaseType, "PerformanceImprovements", 52, "PerformanceImprovements", null, new List<string>
                {
                    nameof(OrderedMaterialServiceCar),
                    nameof(WarehouseItem)
                }),

                // NotConfirmedMaterial = 52
                new MigrationStep(DatabaseType, "FromCustomersInventory", 53, "FromCustomersInventory", null, null),

                // ChangeStatusOfVisitActivities = 53
                new MigrationStep(DatabaseType, "ChangeStatusOfAllActivitiesByOneAction", 54, "ChangeStatusOfAllActivitiesByOneAction", null, null),

                // SelectInstallationGroupWithSerialNumber = 54
                new MigrationStep(DatabaseType, "SpecifyInstallationGroup", 55, "SpecifyInstallationGroup", null, null),

                // DisplayAllContactPhoneNumbers = 55
                new MigrationStep(DatabaseType, "DisplayAllContactPhoneNumbers", 56, "DisplayAllContactPhoneNumbers", FieldServiceTablesMigrationSteps.AddAllPhoneNumbersToContact, new List<string>
                {
                    nameof(Contact)
                }),

                // StartStopTravel = 56
                new MigrationStep(DatabaseType, "StartStopTravel", 57, "StartStopTravel", FieldServiceTablesMigrationSteps.AddIsTravelStartToHoursAccounting, null),

                // ExtendedItemDescription = 57
                new MigrationStep(DatabaseType, "ExtendedItemDescription", 58, "ExtendedItemDescription", FieldServiceTablesMigrationSteps.AddExtendItemDescription, null),

                // UpdatePhysicalBreakdownByServiceOrderMaterial = 58
                new MigrationStep(DatabaseType, "UpdatePhysicalBreakdownByServiceOrderMaterial", 59, "UpdatePhysicalBreakdownByServiceOrderMaterial", FieldServiceTablesMigrationSteps.AddPhysicalBreakdownFieldsToMaterialCost, new List<string>
                {
                    nameof(MaterialCost)
                }),

                // InUseByContact = 59
                new MigrationStep(DatabaseType, "InUseByContact", 60, "InUseByContact", FieldServiceTablesMigrationSteps.AddInUseByContactToSerializedItem, new List<string>
                {
                    nameof(SerializedItem)
                }),

                // NecessaryPrimaryKeyValueFieldForIndexOnTableDownSyncCache = 60
                new MigrationStep(DatabaseType, null, 61, null, FieldServiceTablesMigrationSteps.AddPrimaryKeyValueToIndexOfDownSyncCache, null),

                // TimeZoneInHoursAccounting = 61
                new MigrationStep(DatabaseType, "TimeZoneInHoursAccounting", 62, "TimeZoneInHoursAccounting", FieldServiceTablesMigrationSteps.AddTimeZoneToHoursAccounting, new List<string>
                {
                    nameof(HoursAccounting)
                }),

                // CompleteActivityMessage = 62
                new MigrationStep(DatabaseType, "CompleteActivityMessage", 63, "CompleteActivityMessage", null, null),

                // SerialHistoryOtherCost = 63
                new MigrationStep(DatabaseType, "SerialHistoryOtherCost", 64, "SerialHistoryOtherCost", FieldServiceTablesMigrationSteps.AddSerialHistoryOtherCostTable, null),

                // MaterialSourceAuthorization = 64
                new MigrationStep(DatabaseType, "MaterialSourceAuthorization", 65, "MaterialSourceAuthorization", null, new List<string>
                {
                    nameof(Parameter)
                }),

                // EasyNavigationToItemSerialInformation = 65
                new MigrationStep(DatabaseType, "EasyNavigationToItemSerialInformation", 66, "EasyNavigationToItemSerialInformation", null, null),

                // RentalAgreements = 66
                new MigrationStep(DatabaseType, "RentalAgreements", 67, "RentalAgreements", FieldServiceTablesMigrationSteps.AddIsRentalToActivityAndVisit, new List<string>{ "Activity" }),

                // RentalAgreements = 67
                new MigrationStep(DatabaseType, "RentalAgreements", 68, "RentalAgreements", FieldServiceTablesMigrationSteps.AddOrderProcedureToServiceType, new List<string>{ "ServiceType" }),

                // RentalAgreements = 68
                new MigrationStep(DatabaseType, "RentalAgreements", 69, "RentalAgreements", null, new List<string>{ "OtherCost", "MaterialCost", "Item", "ItemByBusinessPartner", "ItemByBusinessPartnerByOfficeOrSite", "ItemByOfficeOrSite" }),

                // SortFilterOptionDocumentWindows = 70
                new MigrationStep(DatabaseType, "SortFilterOptionDocumentWindows", 70, "SortFilterOptionDocumentWindows", null, null),

                // AssignmentState = 71
                new MigrationStep(DatabaseType, null, 71, null, FieldServiceTablesMigrationSteps.AddActivityStatesToVisitAndRemoveRedundantFields, null),

                // CompleteActivityMessageSetting = 72
                new MigrationStep(DatabaseType, "CompleteActivityMessageSetting", 72, "CompleteActivityMessageSetting", null, null),

                //  Installation group contacts = 73
                new MigrationStep(DatabaseType, "InstallationGroupContacts", 73, "InstallationGroupContacts", FieldServiceTablesMigrationSteps.AddContactsToInstallationGroup, new List<string>{ "InstallationGroup" }),

                //  AssignmentDefaultActualTimesOptions = 74
                new MigrationStep(DatabaseType, "AssignmentDefaultActualTimesOptions", 74, "AssignmentDefaultActualTimesOptions", null, null),

                // NoConnectionMessageImprovement = 75
                new MigrationStep(DatabaseType, "NoConnectionMessageImprovement", 75, "NoConnectionMessageImprovement", null, null),

                // Labels = 76
                new MigrationStep(DatabaseType, null, 76, null, FieldServiceTablesMigrationSteps.UpdateLabels, null),

                // AttachDocumentsToCall = 77
                new MigrationStep(DatabaseType, "AttachDocumentsToCall", 77, "AttachDocumentsToCall", null, new List<string>{ "Call" }),

                // UnconfirmedUsedMaterialsFromAndToWarehouse = 78
                new MigrationStep(DatabaseType, "UnconfirmedUsedMaterialsFromAndToWarehouse", 78, "UnconfirmedUsedMaterialsFromAndToWarehouse", null, null),

                // CheckInventoryOfUsedMaterial = 80
                new MigrationStep(DatabaseType, "CheckInventoryOfUsedMaterial", 80, "CheckInventoryOfUsedMaterial", null, null),

                // AssignmentActualTravelTimes = 82
                new MigrationStep(DatabaseType, "AssignmentActualTravelTimes", 82, null, FieldServiceTablesMigrationSteps.AddActualTravelTimesToAssignment, null),

                // ItemSignals = 83
                new MigrationStep(DatabaseType, "ItemSignals", 83, "ItemSignals", FieldServiceTablesMigrationSteps.AddItemSignals, new List<string> { "Item", "ItemSignal" }),

                // OneVisitReportForMultipleEngineers = 84
                new MigrationStep(DatabaseType, "OneVisitReportForMultipleEngineers", 84, "OneVisitReportForMultipleEngineers", null, null),

                // OptionalSigningOfVisitReport = 85
                new MigrationStep(DatabaseType, "OptionalSigningOfVisitReport", 85, "OptionalSigningOfVisitReport", FieldServiceTablesMigrationSteps.AddVisitReportSignedByToLNVisit, null),

                // VisitTextsView = 86
                new MigrationStep(DatabaseType, "VisitTextsView", 86, "VisitTextsView", null, null),

                // ProblemSolutionTexts = 87
                new MigrationStep(DatabaseType, "ProblemSolutionTexts", 87, "ProblemSolutionTexts", null, null),

                // ItemTypeService = 88
                new MigrationStep(DatabaseType, "ItemTypeService", 88, "ItemTypeService", null, new List<string> { "SerializedItem" }),
            };

            // A new list is built on every call, so a caller that adds, removes or reorders
            // entries in the returned list changes only its own copy and never the steps a later
            // call returns.
            return migrationSteps;
        }

        /// <summary>
        /// Reports the newest version the steps above reach. The highest version passed to any
        /// entry in the list is also 88, so adding a step above 88 means raising this number as
        /// well, or the two will no longer agree.
        /// </summary>
        public int GetLatestDatabaseVersion()
        {
            // Matches the version of the final entry, the one for ItemTypeService, which refreshes
            // SerializedItem.
            return 88;
        }

        /// <summary>
        /// Every entry in the list is built with this property, so all steps returned here name the
        /// same database type.
        /// </summary>
        public DatabaseType DatabaseType
        {
            // Always FieldService, whatever was assigned before, which keeps every step in the
            // list tied to the field-service database.
            get { return DatabaseType.AppSpecific; }
            // Assignments are discarded, so setting this property has no effect on the getter or
            // on the steps built above.
            set { }
        }
    }
}
