/*
 * Fills EntityExecutionFactory with each entity's operations, one category per public method:
 * uncompleted-record checks and retrieval, submit and submit-exists handlers, history and
 * whole-table cleanup keyed by a group string, and local table creation. Every registration is a
 * static call on EntityExecutionFactory that passes a method group or type arguments. None of the
 * passed methods is invoked here. The two create-table methods clear their lists before adding,
 * while the other five only add. Those two pass whatever CommonAppCore.DataConnection holds when
 * they run, so that is the connection value the factory receives.
 */
using Dorveren.MobileX.Common.Lib;
using static Dorveren.MobileX.Common.Lib.CommonAppCore;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// AppEntityRegistration registers the entity methods (uncompleted records, submit, history and table cleanup)
    /// and the local tables of the entities.
    /// </summary>
    static class AppEntityRegistration
    {

        /// <summary>
        /// Registers uncompleted-record checks for four entities: hours accounting, inspection,
        /// material cost and other cost. RegisterGetUncompletedRecordsMethods lists the same four
        /// in the same order, so adding an entity here without a matching line there leaves the two
        /// lists out of step.
        /// </summary>
        public static void RegisterHasUncompletedRecordsMethods()
        {
            EntityExecutionFactory.AddEntityHasUncompletedRecordsMethod(HoursAccounting.HasUncompletedRecords);
            EntityExecutionFactory.AddEntityHasUncompletedRecordsMethod(Inspection.HasUncompletedRecords);
            EntityExecutionFactory.AddEntityHasUncompletedRecordsMethod(MaterialCost.HasUncompletedRecords);
            EntityExecutionFactory.AddEntityHasUncompletedRecordsMethod(OtherCost.HasUncompletedRecords);
        }

        /// <summary>
        /// Mirrors RegisterHasUncompletedRecordsMethods entity for entity. These lines take the
        /// method from the Inspection type, whereas submission below takes it from InspectionModel.
        /// </summary>
        public static void RegisterGetUncompletedRecordsMethods()
        {
            EntityExecutionFactory.AddEntityGetUncompletedRecordsMethod(HoursAccounting.GetUncompletedRecords);
            EntityExecutionFactory.AddEntityGetUncompletedRecordsMethod(Inspection.GetUncompletedRecords);
            EntityExecutionFactory.AddEntityGetUncompletedRecordsMethod(MaterialCost.GetUncompletedRecords);
            EntityExecutionFactory.AddEntityGetUncompletedRecordsMethod(OtherCost.GetUncompletedRecords);
        }

        /// <summary>
        /// Registers one submit handler per entity, fourteen in all. RegisterSubmitExistsMethods
        /// lists the same fourteen types in the same order, so a new entity needs a line in both
        /// methods.
        /// </summary>
        public static void RegisterSubmitMethods()
        {
            EntityExecutionFactory.AddEntitySubmitMethod(HoursAccounting.Submit);
            // InspectionModel, not Inspection, supplies the submit method here. The
            // uncompleted-record, history-cleanup and table registrations all use Inspection
            // instead.
            EntityExecutionFactory.AddEntitySubmitMethod(InspectionModel.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(MaterialCost.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(OtherCost.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(Activity.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(Assignment.Submit);
            // Likewise, LNVisitModel supplies submission, while history cleanup and table creation
            // use LNVisit.
            EntityExecutionFactory.AddEntitySubmitMethod(LNVisitModel.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(LNVisitAssignment.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(Hours.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(ServiceInventoryOrder.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(ActivityNote.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(Call.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(Installation.Submit);
            EntityExecutionFactory.AddEntitySubmitMethod(PhysicalBreakdown.Submit);
        }

        /// <summary>
        /// Pairs with RegisterSubmitMethods. Every entity with a submit handler gets a
        /// submit-exists check from the same type, InspectionModel and LNVisitModel included.
        /// </summary>
        public static void RegisterSubmitExistsMethods()
        {
            EntityExecutionFactory.AddEntitySubmitExistsMethod(HoursAccounting.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(InspectionModel.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(MaterialCost.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(OtherCost.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(Activity.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(Assignment.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(LNVisitModel.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(LNVisitAssignment.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(Hours.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(ServiceInventoryOrder.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(ActivityNote.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(Call.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(Installation.SubmitExists);
            EntityExecutionFactory.AddEntitySubmitExistsMethod(PhysicalBreakdown.SubmitExists);
        }

        /// <summary>
        /// Each cleanup method is registered under a group key, and several methods may share one
        /// key. The key is a plain string, so the compiler does not check its spelling against any
        /// type name.
        /// </summary>
        public static void RegisterClearHistoryMethods()
        {
            // Ten methods share the ServiceOrder key: the service order itself, plus hours
            // accounting, inspection, material cost, other cost, activity notes, activities,
            // assignments, visits and visit assignments.
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", HoursAccounting.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", Inspection.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", MaterialCost.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", OtherCost.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", ActivityNote.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", Activity.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", Assignment.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", ServiceOrder.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", LNVisit.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceOrder", LNVisitAssignment.CleanHistory);
            // From here on, each key has a single method.
            EntityExecutionFactory.AddEntityClearHistoryMethod("Hours", Hours.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("ServiceInventoryOrder", ServiceInventoryOrder.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("Call", Call.CleanHistory);
            // Installation's cleanup is keyed as InstallationGroup, not Installation.
            // InstallationGroup itself is registered below only as a table without a history
            // table.
            EntityExecutionFactory.AddEntityClearHistoryMethod("InstallationGroup", Installation.CleanHistory);
            // SerializedItem gets history cleanup and a history-table pair below, but no submit or
            // submit-exists handler in this class.
            EntityExecutionFactory.AddEntityClearHistoryMethod("SerializedItem", SerializedItem.CleanHistory);
            EntityExecutionFactory.AddEntityClearHistoryMethod("PhysicalBreakdown", PhysicalBreakdown.CleanHistory);
        }

        /// <summary>
        /// Only ServiceInventoryOrder has a whole-table cleanup. It uses the same key string as its
        /// history cleanup.
        /// </summary>
        public static void RegisterCleanTableMethods()
        {
            EntityExecutionFactory.AddEntityCleanTableMethod("ServiceInventoryOrder", ServiceInventoryOrder.CleanTable);
        }

        /// <summary>
        /// Registers the tables that have no history table, fifty-seven types in all. Each type is
        /// a type argument and is passed with the current CommonAppCore.DataConnection.
        /// </summary>
        public static void RegisterCreateTableMethods()
        {
            // Clearing before the additions lets this method run again without keeping
            // registrations from an earlier call.
            EntityExecutionFactory.ClearCreateTableMethods();
            //Tables without history tables
            EntityExecutionFactory.AddCreateTableMethod<RequiredSkill>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Address>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<BusinessPartner>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SoldToBusinessPartner>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<InvoiceToBusinessPartner>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ServiceType>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Item>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ItemByOfficeOrSite>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ItemBySite>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ItemByBusinessPartner>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ItemByBusinessPartnerByOfficeOrSite>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ToolItem>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ToolsByToolType>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<InstallationGroup>(CommonAppCore.DataConnection);
            // The partly qualified name is resolved by walking out through the enclosing
            // namespaces, for example to Dorveren.MobileX.Common.Entities.Employee. This picks
            // that Employee type rather than any other reachable through the usings.
            EntityExecutionFactory.AddCreateTableMethod<Common.Entities.Employee>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Problem>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Solution>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<MeasurementType>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<MeasurementValue>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<MeasurementPosition>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<MeasurementUnit>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Department>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<LaborRate>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<LaborType>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ServiceTask>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<GeneralTask>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Warehouse>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<WarehouseAuthorization>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Unit>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Reason>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ServiceCar>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ServiceArea>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Lot>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<WarehouseItem>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<CoverageType>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Priority>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ReferenceActivity>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Contact>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Contract>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<GenericWarranty>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerializedItemWarranty>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<Carrier>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<ItemSignal>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<LaborCost>(CommonAppCore.DataConnection);
            // Visit and VisitAssignment are plain tables here. They are distinct from LNVisit and
            // LNVisitAssignment, which have history pairs below.
            EntityExecutionFactory.AddCreateTableMethod<Visit>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<VisitAssignment>(CommonAppCore.DataConnection);
            // The SerialHistory_ types are ordinary single tables in this list. They are not the
            // nested History types used in the pairs below.
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_SerializedItem>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_Order>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_Activity>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_Assignment>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_MaterialCost>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_LaborCost>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_Note>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_Inspection>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<SerialHistory_OtherCost>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<OrderedMaterialServiceOrder>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableMethod<OrderedMaterialServiceCar>(CommonAppCore.DataConnection);
        }

        /// <summary>
        /// Registers eighteen entities, each paired with its nested History type. One registration
        /// covers both the entity table and its history table.
        /// </summary>
        public static void RegisterCreateTableAndHistoryTableMethods()
        {
            // As in RegisterCreateTableMethods, clearing first keeps a repeated call from carrying
            // over earlier registrations.
            EntityExecutionFactory.ClearCreateTableAndHistoryTableMethods();
            //Entities and their history entities
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<ServiceOrder, ServiceOrder.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Activity, Activity.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Assignment, Assignment.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<HoursAccounting, HoursAccounting.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Inspection, Inspection.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<OtherCost, OtherCost.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<MaterialCost, MaterialCost.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<ActivityNote, ActivityNote.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<LNVisit, LNVisit.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<LNVisitAssignment, LNVisitAssignment.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Hours, Hours.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<ServiceInventoryOrder, ServiceInventoryOrder.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Call, Call.History>(CommonAppCore.DataConnection);
            // WarehouseItemInventory and EmployeeGpsData have history pairs here. They appear in
            // none of the submit, uncompleted-record or cleanup registrations above, so adding
            // those operations means new lines in the earlier methods.
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<WarehouseItemInventory, WarehouseItemInventory.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<EmployeeGpsData, EmployeeGpsData.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<Installation, Installation.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<SerializedItem, SerializedItem.History>(CommonAppCore.DataConnection);
            EntityExecutionFactory.AddCreateTableAndHistoryTableMethod<PhysicalBreakdown, PhysicalBreakdown.History>(CommonAppCore.DataConnection);

        }
    }
}
