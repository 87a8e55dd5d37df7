/*
 * Collects static schema migration steps for the field service entities. Each step takes an
 * IDataConnection and returns a MigrationStepResult that these methods never fill in. Most steps
 * call MigrationStepAction.RecreateTable, or call the private helpers at the end, which pair
 * RecreateTable on an entity with RecreateHistoryTable on that entity and its nested History type.
 * A few steps call dataConnection.CreateTable directly, add and fill a column through DataCommand,
 * or register a backend feature. MigrateNotesToActivityNotes is the only step that copies rows,
 * reading every Note and Note history row and writing a matching ActivityNote object for each one.
 * The steps share no state, and the caller decides which steps run and in what order.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Migration;
using Dorveren.MobileX.MobileService.Core.Entities;
using Activity = Dorveren.MobileX.MobileService.Core.Entities.Activity;
using ActivityNote = Dorveren.MobileX.MobileService.Core.Entities.ActivityNote;
using Assignment = Dorveren.MobileX.MobileService.Core.Entities.Assignment;
using Visit = Dorveren.MobileX.MobileService.Core.Entities.Visit;

namespace Dorveren.MobileX.MobileService.Core.Migration
{
    /// <summary>
    /// Has no fields, so each call depends only on the connection passed in; an exception from any
    /// call inside a step is not caught and ends that step early.
    /// </summary>
    public class FieldServiceTablesMigrationSteps
    {
        /// <summary>
        /// Passes Parameter to MigrationStepAction.AddDownSyncObject with null as the second
        /// argument, and returns that call's own result rather than a new empty one.
        /// </summary>
        public static MigrationStepResult DownSyncParameters(IDataConnection dataConnection)
        {
            return MigrationStepAction.AddDownSyncObject<Parameter>(dataConnection, null);
        }

        /// <summary>
        /// Forwards to the shared CommonTablesMigrationSteps.UpdateLabels, so both its effect and
        /// its result come from that method.
        /// </summary>
        public static MigrationStepResult UpdateLabels(IDataConnection dataConnection)
        {
            return CommonTablesMigrationSteps.UpdateLabels(dataConnection);
        }

        /// <summary>
        /// Sends four item tables through RecreateTable in a fixed order; if one call throws, the
        /// tables after it are not reached.
        /// </summary>
        public static MigrationStepResult AddMultiSiteTables(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<ItemByBusinessPartner>(dataConnection);
            MigrationStepAction.RecreateTable<ItemByBusinessPartnerByOfficeOrSite>(dataConnection);
            MigrationStepAction.RecreateTable<ItemByOfficeOrSite>(dataConnection);
            MigrationStepAction.RecreateTable<ItemBySite>(dataConnection);

            // Nothing from the calls above goes into this result.
            return new MigrationStepResult();
        }

        /// <summary>
        /// Handles Warehouse alone first, then the ServiceOrder pair, then the MaterialCost pair,
        /// each pair covering a main table and its history table.
        /// </summary>
        public static MigrationStepResult UpdateMultiSiteRelatedTableChanges(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Warehouse>(dataConnection);
            MigrateServiceOrder(dataConnection);
            MigrateMaterialCost(dataConnection);

            return new MigrationStepResult();
        }

        /// <summary>
        /// Delegates entirely to MigrateServiceOrder, so both the ServiceOrder table and its
        /// history table are recreated.
        /// </summary>
        public static MigrationStepResult AddInterruptedToServiceOrderTable(IDataConnection dataConnection)
        {
            MigrateServiceOrder(dataConnection);
            return new MigrationStepResult();
        }
        
        /// <summary>
        /// Performs no database call and returns an empty result, so running it leaves every table
        /// as it was.
        /// </summary>
        public static MigrationStepResult AddOwnerCodeToSerializedItemTable(IDataConnection dataConnection)
        {
            return new MigrationStepResult();
        }

        /// <summary>
        /// Passes only Item to RecreateTable; the result is created first and is not changed
        /// afterward.
        /// </summary>
        public static MigrationStepResult AddPictureToItemAndSerialTable(IDataConnection dataConnection)
        {
            MigrationStepResult result = new MigrationStepResult();
            MigrationStepAction.RecreateTable<Item>(dataConnection);
            return result;
        }

        /// <summary>
        /// Like AddOwnerCodeToSerializedItemTable, it touches no table and only returns an empty
        /// result.
        /// </summary>
        public static MigrationStepResult AddTechnicalContactToSerializedItemTable(IDataConnection dataConnection)
        {
            return new MigrationStepResult();
        }

        /// <summary>
        /// Uses the same ServiceOrder helper as the other ServiceOrder steps, so the history table
        /// is recreated too.
        /// </summary>
        public static MigrationStepResult AddOrderDateToServiceOrder(IDataConnection dataConnection)
        {
            MigrateServiceOrder(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates only the main ItemByBusinessPartner table; this entity has no history table in
        /// any step here.
        /// </summary>
        public static MigrationStepResult AddExpiryDateToItemByBusinessPartner(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<ItemByBusinessPartner>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Item is recreated before ItemByOfficeOrSite, and neither of them has a history table
        /// handled here.
        /// </summary>
        public static MigrationStepResult AddSalesAndServicePriceToItem(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Item>(dataConnection);
            MigrationStepAction.RecreateTable<ItemByOfficeOrSite>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// InstallationGroup is recreated first and Installation second, and then
        /// RecreateHistoryTable is given both Installation and its nested History type.
        /// </summary>
        public static MigrationStepResult AddInstallationView(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<InstallationGroup>(dataConnection);
            MigrationStepAction.RecreateTable<Installation>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Installation, Installation.History>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Calls CreateTable directly with true, first for SerializedItem and then for its History
        /// type, without going through MigrationStepAction.
        /// </summary>
        public static MigrationStepResult AddTransactionalSerializedItem(IDataConnection dataConnection)
        {
            dataConnection.CreateTable<SerializedItem>(true);
            dataConnection.CreateTable<SerializedItem.History>(true);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Unlike the other Item steps, this one calls CreateTable with false instead of
        /// RecreateTable; what the flag does is decided by the IDataConnection implementation.
        /// </summary>
        public static MigrationStepResult AddIndexToItemDescription(IDataConnection dataConnection)
        {
            dataConnection.CreateTable<Item>(false);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Delegates to MigrateMaterialCost, so the MaterialCost history table is recreated along
        /// with the main table.
        /// </summary>
        public static MigrationStepResult AddTextToMaterialCost(IDataConnection dataConnection)
        {
            MigrateMaterialCost(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddSalesRepresentativeToServiceOrder(IDataConnection dataConnection)
        {
            MigrateServiceOrder(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Goes through the SerializedItem helper and so covers the history table as well, unlike
        /// AddInUseByContactToSerializedItem.
        /// </summary>
        public static MigrationStepResult AddInstallationTimeToSerializedItem(IDataConnection dataConnection)
        {
            MigrateSerializedItem(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates only Item, with no history table, matching the other Item steps.
        /// </summary>
        public static MigrationStepResult AddIsRepairableToItem(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Item>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Visit is recreated on its own, without a history table, before Activity and its history
        /// table.
        /// </summary>
        public static MigrationStepResult AddAppointmentToActivity(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Visit>(dataConnection);
            MigrateActivity(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Covers thirteen entities in one pass. LaborCost, Lot and WarehouseItem get only their
        /// main table through RecreateTable, while the ten helper calls also recreate each entity's
        /// history table.
        /// </summary>
        public static MigrationStepResult ReviseEntityIndexes(IDataConnection dataConnection)
        {
            MigrateActivity(dataConnection);
            MigrateAssignment(dataConnection);
            MigrateHoursAccounting(dataConnection);
            MigrateHours(dataConnection);
            MigrateInspection(dataConnection);
            MigrateLNVisitAssignment(dataConnection);
            MigrateLNVisit(dataConnection);
            MigrationStepAction.RecreateTable<LaborCost>(dataConnection);
            MigrationStepAction.RecreateTable<Lot>(dataConnection);
            MigrateMaterialCost(dataConnection);
            MigrateOtherCost(dataConnection);
            MigrateSerializedItem(dataConnection);
            MigrationStepAction.RecreateTable<WarehouseItem>(dataConnection);

            return new MigrationStepResult();
        }

        /// <summary>
        /// Creates the PhysicalBreakdown table and then its history table directly through
        /// CreateTable with true.
        /// </summary>
        public static MigrationStepResult AddPhysicalBreakdownTable(IDataConnection dataConnection)
        {
            dataConnection.CreateTable<PhysicalBreakdown>(true);
            dataConnection.CreateTable<PhysicalBreakdown.History>(true);
            return new MigrationStepResult();
        }

        /// <summary>
        /// The order matters. The Pk column must exist before the update can write to it, and both
        /// the add and the copy run before RecreateTable, so Pk already holds the code values when
        /// the table is recreated.
        /// </summary>
        public static MigrationStepResult AddInstallationGroupPk(IDataConnection dataConnection)
        {
            DataCommand.AddColumn<InstallationGroup>(dataConnection, nameof(InstallationGroup.Pk), null, false);
            // The source column is given as a literal string rather than through nameof, so
            // renaming an InstallationGroup property does not change this name.
            DataCommand.UpdateColumnFromOtherColum<InstallationGroup>(dataConnection, nameof(InstallationGroup.Pk),
                "InstallationGroupCode", false);
            MigrationStepAction.RecreateTable<InstallationGroup>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Copies each legacy Note row, and then each Note history row, into a new ActivityNote or
        /// ActivityNote.History object; the Note tables are only read and no rows are removed from
        /// them.
        /// </summary>
        public static MigrationStepResult MigrateNotesToActivityNotes(IDataConnection dataConnection)
        {
            // Both ActivityNote tables go through recreation before any row is written below.
            MigrateActivityNote(dataConnection);
            // nameof(Note) gives the plain table name Note, so this query reads every row with no
            // filter; an empty table means the loop does not run.
            string query = $"SELECT * FROM {nameof(Note)}";
            IEnumerable<Note> notes = dataConnection.Query<Note>(query);
            foreach (Note note in notes)
            {
                // BusinessObject becomes ServiceOrderCode, the numeric line reference becomes
                // ActivityLineNumber, and every other field is copied to the property of the same
                // name.
                ActivityNote activityNote = new ActivityNote();
                activityNote.ServiceOrderCode = note.BusinessObject;
                // The return value of TryParse is ignored. A reference of "12" gives line number
                // 12, while null, empty or non-numeric text such as "A1" leaves the out value at
                // 0, so that note is written with ActivityLineNumber 0 rather than causing an
                // error.
                int.TryParse(note.BusinessObjectLineReference,
                    out int activityLineNumber);
                activityNote.ActivityLineNumber = activityLineNumber;
                activityNote.BusinessObjectDetailReference = note.BusinessObjectDetailReference;
                activityNote.NoteLineNumber = note.NoteLineNumber;
                activityNote.CreatedByCode = note.CreatedByCode;
                activityNote.CreatedByName = note.CreatedByName;
                activityNote.CreationDate = note.CreationDate;
                activityNote.LastModifiedByCode = note.LastModifiedByCode;
                activityNote.LastModifiedByName = note.LastModifiedByName;
                activityNote.LastModificationDate = note.LastModificationDate;
                activityNote.Text = note.Text;
                activityNote.Subject = note.Subject;
                // Makes one WriteObject call for each source row, inside the loop, so rows written
                // before a failure remain written.
                dataConnection.WriteObject(activityNote);
            }

            // Builds the name Note_History by adding the _History suffix to the nameof result.
            string historyQuery = $"SELECT * FROM {nameof(Note)}_History";
            IEnumerable<Note.History> noteHistories = dataConnection.Query<Note.History>(historyQuery);
            // History rows use the same field mapping as the main rows above, including line
            // number 0 when the line reference cannot be parsed.
            foreach (Note.History noteHistory in noteHistories)
            {
                ActivityNote.History activityNoteHistory = new ActivityNote.History();
                activityNoteHistory.ServiceOrderCode = noteHistory.BusinessObject;
                int.TryParse(noteHistory.BusinessObjectLineReference,
                    out int activityLineNumber);
                activityNoteHistory.ActivityLineNumber = activityLineNumber;
                activityNoteHistory.BusinessObjectDetailReference = noteHistory.BusinessObjectDetailReference;
                activityNoteHistory.NoteLineNumber = noteHistory.NoteLineNumber;
                activityNoteHistory.CreatedByCode = noteHistory.CreatedByCode;
                activityNoteHistory.CreatedByName = noteHistory.CreatedByName;
                activityNoteHistory.CreationDate = noteHistory.CreationDate;
                activityNoteHistory.LastModifiedByCode = noteHistory.LastModifiedByCode;
                activityNoteHistory.LastModifiedByName = noteHistory.LastModifiedByName;
                activityNoteHistory.LastModificationDate = noteHistory.LastModificationDate;
                activityNoteHistory.Text = noteHistory.Text;
                activityNoteHistory.Subject = noteHistory.Subject;
                dataConnection.WriteObject(activityNoteHistory);
            }

            // Returns no count of copied rows.
            return new MigrationStepResult();
        }

        /// <summary>
        /// Creates only SerialHistory_Note, directly through CreateTable; no history table is made
        /// for it.
        /// </summary>
        public static MigrationStepResult AddSerialHistoryNoteTable(IDataConnection dataConnection)
        {
            dataConnection.CreateTable<SerialHistory_Note>(true);

            return new MigrationStepResult();
        }

        public static MigrationStepResult AddCountryTelephoneToAddress(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Address>(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddCarrierToServiceOrderAndMaterialCost(IDataConnection dataConnection)
        {
            // ServiceOrder and its history table are recreated before the MaterialCost pair.
            MigrateServiceOrder(dataConnection);
            MigrateMaterialCost(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Reuses the ActivityNote helper that MigrateNotesToActivityNotes also calls first.
        /// </summary>
        public static MigrationStepResult AddIsExternalNoteToActivityNote(IDataConnection dataConnection)
        {
            MigrateActivityNote(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// SerialHistory_Note is recreated here even though it was first created with CreateTable
        /// in AddSerialHistoryNoteTable.
        /// </summary>
        public static MigrationStepResult AddIsExternalNoteToSerialHistoryNote(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<SerialHistory_Note>(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddBenchStockAsInitialFeature(IDataConnection dataConnection)
        {
            // Passes a list with one feature name, BenchStock, to
            // BackendFeature.AddBackendFeatures.
            BackendFeature.AddBackendFeatures(dataConnection, new List<string> {"BenchStock"});
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddAllPhoneNumbersToContact(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Contact>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Delegates to MigrateHoursAccounting, which AddTimeZoneToHoursAccounting and
        /// ReviseEntityIndexes also call.
        /// </summary>
        public static MigrationStepResult AddIsTravelStartToHoursAccounting(IDataConnection dataConnection)
        {
            MigrateHoursAccounting(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates five main tables only; the ServiceOrder, Activity and OtherCost history tables
        /// are not included here, although their helpers would cover them.
        /// </summary>
        public static MigrationStepResult AddExtendItemDescription(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Item>(dataConnection);
            MigrationStepAction.RecreateTable<ServiceOrder>(dataConnection);
            MigrationStepAction.RecreateTable<Activity>(dataConnection);
            MigrationStepAction.RecreateTable<OtherCost>(dataConnection);
            MigrationStepAction.RecreateTable<ToolItem>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Uses the MaterialCost helper, so the MaterialCost history table is recreated too.
        /// </summary>
        public static MigrationStepResult AddPhysicalBreakdownFieldsToMaterialCost(IDataConnection dataConnection)
        {
            MigrateMaterialCost(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Passes SerializedItem alone to RecreateTable, so its history table is not touched,
        /// unlike the steps that call MigrateSerializedItem.
        /// </summary>
        public static MigrationStepResult AddInUseByContactToSerializedItem(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<SerializedItem>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates only DownSyncCache, which no other step here touches.
        /// </summary>
        public static MigrationStepResult AddPrimaryKeyValueToIndexOfDownSyncCache(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<DownSyncCache>(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddTimeZoneToHoursAccounting(IDataConnection dataConnection)
        {
            MigrateHoursAccounting(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Uses RecreateTable rather than CreateTable, whereas the SerialHistory_Note table was
        /// first made with CreateTable.
        /// </summary>
        public static MigrationStepResult AddSerialHistoryOtherCostTable(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<SerialHistory_OtherCost>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Follows the same Visit-then-Activity order as AddAppointmentToActivity.
        /// </summary>
        public static MigrationStepResult AddIsRentalToActivityAndVisit(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Visit>(dataConnection);
            MigrateActivity(dataConnection);
            return new MigrationStepResult();
        }

        public static MigrationStepResult AddOrderProcedureToServiceType(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<ServiceType>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates only Visit; neither Activity nor any history table is handled in this step.
        /// </summary>
        public static MigrationStepResult AddActivityStatesToVisitAndRemoveRedundantFields(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Visit>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Recreates only the main InstallationGroup table, the same call AddInstallationView makes
        /// first.
        /// </summary>
        public static MigrationStepResult AddContactsToInstallationGroup(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<InstallationGroup>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Delegates to MigrateAssignment, so the Assignment history table is also recreated.
        /// </summary>
        public static MigrationStepResult AddActualTravelTimesToAssignment(IDataConnection dataConnection)
        {
            MigrateAssignment(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Item is recreated before ItemSignal, and neither of them has a history table here.
        /// </summary>
        public static MigrationStepResult AddItemSignals(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Item>(dataConnection);
            MigrationStepAction.RecreateTable<ItemSignal>(dataConnection);
            return new MigrationStepResult();
        }

        /// <summary>
        /// Delegates to MigrateLNVisit, so the LNVisit history table is recreated along with the
        /// main table.
        /// </summary>
        public static MigrationStepResult AddVisitReportSignedByToLNVisit(IDataConnection dataConnection)
        {
            MigrateLNVisit(dataConnection);
            return new MigrationStepResult();
        }

        #region Helpers

        /// <summary>
        /// Each helper recreates an entity's main table and then its history table, passing the
        /// entity and its nested History type to RecreateHistoryTable. This one is shared by five
        /// steps, so any change here affects every ServiceOrder migration.
        /// </summary>
        private static void MigrateServiceOrder(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<ServiceOrder>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<ServiceOrder, ServiceOrder.History>(dataConnection);
        }

        /// <summary>
        /// Called by three steps: ReviseEntityIndexes, AddIsTravelStartToHoursAccounting and
        /// AddTimeZoneToHoursAccounting.
        /// </summary>
        private static void MigrateHoursAccounting(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<HoursAccounting>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<HoursAccounting, HoursAccounting.History>(dataConnection);
        }

        /// <summary>
        /// Shared by five steps, more than any other helper except MigrateServiceOrder.
        /// </summary>
        private static void MigrateMaterialCost(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<MaterialCost>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<MaterialCost, MaterialCost.History>(dataConnection);
        }

        /// <summary>
        /// Called by three steps, two of which recreate Visit just before it.
        /// </summary>
        private static void MigrateActivity(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Activity>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Activity, Activity.History>(dataConnection);
        }

        /// <summary>
        /// Called by ReviseEntityIndexes and AddActualTravelTimesToAssignment.
        /// </summary>
        private static void MigrateAssignment(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Assignment>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Assignment, Assignment.History>(dataConnection);
        }

        /// <summary>
        /// Only ReviseEntityIndexes calls this helper.
        /// </summary>
        private static void MigrateInspection(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Inspection>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Inspection, Inspection.History>(dataConnection);
        }

        private static void MigrateOtherCost(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<OtherCost>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<OtherCost, OtherCost.History>(dataConnection);
        }

        /// <summary>
        /// Called by MigrateNotesToActivityNotes, before it writes any rows, and by
        /// AddIsExternalNoteToActivityNote.
        /// </summary>
        private static void MigrateActivityNote(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<ActivityNote>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<ActivityNote, ActivityNote.History>(dataConnection);
        }

        /// <summary>
        /// Called by ReviseEntityIndexes and AddVisitReportSignedByToLNVisit.
        /// </summary>
        private static void MigrateLNVisit(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<LNVisit>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<LNVisit, LNVisit.History>(dataConnection);
        }

        private static void MigrateLNVisitAssignment(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<LNVisitAssignment>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<LNVisitAssignment, LNVisitAssignment.History>(dataConnection);
        }

        private static void MigrateHours(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<Hours>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<Hours, Hours.History>(dataConnection);
        }

        /// <summary>
        /// Called by ReviseEntityIndexes and AddInstallationTimeToSerializedItem.
        /// </summary>
        private static void MigrateSerializedItem(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<SerializedItem>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<SerializedItem, SerializedItem.History>(dataConnection);
        }

        private static void MigratePhysicalBreakdown(IDataConnection dataConnection)
        {
            MigrationStepAction.RecreateTable<PhysicalBreakdown>(dataConnection);
            MigrationStepAction.RecreateHistoryTable<PhysicalBreakdown, PhysicalBreakdown.History>(dataConnection);
        }

        #endregion
    }
}
