/*
 * Declares the shared vocabulary of the mobile service core: enums for document levels, settings
 * groups, overlays, statuses, cost and delivery kinds, plus string constants for list filters and
 * theme resource URIs. It also declares key and model interfaces that other code implements. None
 * of it holds executable logic; behaviour comes from the classes that implement the interfaces or
 * switch on the enums. The key interfaces form a chain that starts at ServiceOrderCode, and each
 * level adds a line number or identifier to its parent's key. The validatable model interfaces
 * join the common validation, primary-key, property-bag and INotifyDataErrorInfo contracts with
 * domain properties, so an implementation must supply all of them.
 */
using System;
using System.Collections.Generic;

namespace Dorveren.MobileX.MobileService.Core
{
    /// <summary>
    /// Four coarse levels a document can hang from. DocumentBusinessObjectType below is the finer
    /// split of the same idea.
    /// </summary>
    public enum DocumentBusinessObjectLevel
    {
        ServiceOrder,
        Activity,
        Inspection,
        Call
    }

    /// <summary>
    /// Finer than DocumentBusinessObjectLevel: the activity level splits into ServiceOrderActivity
    /// and ReferenceActivity, and Item and SerializedItem have no level counterpart.
    /// </summary>
    public enum DocumentBusinessObjectType
    {
        ServiceOrder,
        ServiceOrderActivity,
        ReferenceActivity,
        Item,
        SerializedItem,
        Inspection,
        Call
    }

    /// <summary>
    /// String values used to select list filters. Consumers compare them as plain strings.
    /// </summary>
    public static class Filter
    {
        public const string STATUS_FILTER_ALL = "All";
        public const string STATUS_FILTER_NOT_COMPLETED = "NotCompleted";
        /// <summary>
        /// Holds the same text as STATUS_FILTER_ALL, so a bare string cannot tell a status filter
        /// from a bench stock filter; the caller must know which kind it is reading.
        /// </summary>
        public const string BENCH_STOCK_FILTER_ALL = "All";
        public const string BENCH_STOCK_FILTER_ON_ORDER = "OnOrder";

        public const string NO_SEARCH_TEXT = "";
    }

    public enum SettingGroupName
    {
        Profile,
        Connection,
        Synchronization,
        Readability,
        Agenda,
        Hours,
        SerialHistory,
        VisitReport,
        Documents
    }
}
namespace Dorveren.MobileX.MobileService.Core.App
{
    /// <summary>
    /// The first member is the default, so an uninitialised field of this type reads as Current.
    /// </summary>
    public enum DefaultAssignmentActualTimesOption
    {
        Current,
        Planned
    }

    public static class Globals
    {
        public const string ApplicationName = "MobileServiceX";

        /// <summary>
        /// Ends at "component" with no slash, so any path appended to it must begin with "/".
        /// </summary>
        public const string FieldServiceThemeResource =
            "pack://application:,,,/Dorveren.ErpLn.Mobile.FieldService.Theme.Soho.Wpf;component";

        public const string DorverenMobileThemeResource =
            "pack://application:,,,/Dorveren.MobileX.Theme.Soho.Wpf;component";

        /// <summary>
        /// Ends with "/", so a bare file name can be appended directly: adding "a.png" yields
        /// ".../component/Images/a.png".
        /// </summary>
        public const string FieldServiceThemeImagesResource =
            "pack://application:,,,/Dorveren.ErpLn.Mobile.FieldService.Theme.Soho.Wpf;component/Images/";

        /// <summary>
        /// Also ends with "/", but its folder is Theme/Styles/Images under the other theme
        /// assembly, so the same file name resolves to a different location than with
        /// FieldServiceThemeImagesResource.
        /// </summary>
        public const string DorverenMobileThemeImagesResource =
            "pack://application:,,,/Dorveren.MobileX.Theme.Soho.Wpf;component/Theme/Styles/Images/";
    }

    /// <summary>
    /// Names the views that can be shown as an overlay. Code that switches on it needs a case added
    /// whenever a member is added here.
    /// </summary>
    public enum OverlayView
    {
        SettingsView,
        UpSyncErrorView,
        SyncLockView,
        HoursContainerView,
        InventoryView,
        RequestsContainerView,
        SerialHistoryContainerView,
        FilteredDocumentView
    }

    /// <summary>
    /// Undefined is 0 and therefore the default, so a period unit that was never set is
    /// distinguishable from Year, Month or Day.
    /// </summary>
    public enum SerialHistoryPeriodUnit
    {
        Undefined,
        Year,
        Month,
        Day
    }

    /// <summary>
    /// Undefined sits first so that the default value selects no content type.
    /// </summary>
    public enum VisitReportContentType
    {
        Undefined,
        CompletedActivitiesOrder,
        CompletedActivitiesVisit,
        CompletedActivitiesAllEngineers
    }

    /// <summary>
    /// Mandatory is first, so default(VisitReportSigning) is Mandatory and an unset value demands a
    /// signature.
    /// </summary>
    public enum VisitReportSigning
    {
        Mandatory,
        Optional,
        Never
    }

    /// <summary>
    /// Undefined is the default. ForSpecificPeriod is the only member that implies a period, and
    /// that period lives elsewhere.
    /// </summary>
    public enum VisitsToDisplayType
    {
        Undefined,
        AllVisits,
        ForSpecificPeriod
    }
}
namespace Dorveren.MobileX.MobileService.Core.BusinessRules
{
    public enum CostAndTravelType
    {
        Unknown,
        Other,
        TravelDistance,
        TravelTime,
        TravelCalloutCharge,
        Tool,
        Rental
    }

    /// <summary>
    /// Same members in the same order as OrderedMaterialServiceCarComposedStatus, so an int cast
    /// between the two maps each member to its same-named one only while both lists keep that
    /// order.
    /// </summary>
    public enum OrderedMaterialComposedStatus
    {
        Unknown,
        Open,
        InProcess,
        Completed,
        Canceled
    }

    public enum OrderedMaterialServiceCarComposedStatus
    {
        Unknown,
        Open,
        InProcess,
        Completed,
        Canceled
    }
}
namespace Dorveren.MobileX.MobileService.Core.Entities
{
    /// <summary>
    /// Values are powers of two, so states can be combined: Accepted | Started is 8 + 16 = 24, and
    /// (24 &amp; Started) != 0 is true. Unknown is 0, so HasFlag(Unknown) returns true for every
    /// value and cannot test for the unknown state; compare with == instead.
    /// </summary>
    [Flags]
    public enum AssignedActivityStates
    {
        Unknown = 0,
        Planned = 1,
        Assigned = 2,
        Rejected = 4,
        Accepted = 8,
        Started = 16,
        Stopped = 32,
        Completed = 64,
        Costed = 128,
        Finalized = 256
    }

    /// <summary>
    /// Values are explicit, so the stored numbers do not depend on member order. Undefined is 0 and
    /// is the default.
    /// </summary>
    public enum UseInService
    {
        Undefined = 0,
        NoWarning = 1,
        Free = 2,
        Warning = 2,
        Refuse = 3
    }

    /// <summary>
    /// Same members as ServiceHoursCostType. An int cast between the two works only while both keep
    /// this order.
    /// </summary>
    public enum HoursAccountingCostType
    {
        Labo,
        Trav
    }

    public enum DeliveryType
    {
        Undetermined,
        FromWarh,
        FromWarhCar,
        FromCar,
        FromWarhTrans,
        FromKit,
        FromServInv,
        FromCustInv,
        FromDealer,
        FromRental,
        PurchaseOrder,
        FieldPurchase,
        ToScrap,
        ToWarh,
        ToWarhTrans,
        DirectDelivery,
        DirectReturn,
        NotApplicable
    }

    public enum InspectionStatus
    {
        Free,
        MeasuredLocal,
        Measured,
        NotMeasured
    }

    public enum InstallationStatus
    {
        ToBeInstalled,
        Installed,
        ToBeRemoved,
        Removed
    }

    public enum ItemOwnership
    {
        CompOwned,
        CustOwned
    }

    public enum ItemType
    {
        Undetermined,
        Cost,
        Engineering,
        Equipment,
        Generic,
        List,
        Manufacture,
        Purchase,
        Service,
        Subcontracting,
        Product
    }

    public enum LaborTypeOvertime
    {
        Normal,
        Overtime
    }

    /// <summary>
    /// Numbers are explicit, so they stay stable if members are reordered. No member has 0, so
    /// default(MaterialCostSource) is an unnamed value and Enum.IsDefined returns false for it.
    /// </summary>
    public enum MaterialCostSource
    {
        FromCar = 10,
        OnLocation = 11,
        LocalPurchase = 12,
        FromCustInv = 13,
        /// <summary>
        /// The 20s hold the two return sources and the 10s the five taking sources. A new member
        /// should take a free number in its group rather than shift the existing ones.
        /// </summary>
        ReturnByCar = 20,
        ReturnFromLocation = 21,
        ToScrap = 30,
        OnOrder = 40,
        FromRental = 50,
    }

    public enum MeasuredValueType
    {
        Unknown,
        Counter,
        Numeric,
        Alphanumeric
    }

    public enum OrderOrigin
    {
        Unknown,
        Sales,
        SalesSched,
        SalesMan,
        Service,
        ServiceMan,
        MaintSales,
        MaintSalesMan,
        MaintWork,
        MaintWorkMan,
        CustomerClaim,
        SupplierClaim,
        Production,
        ProductionMan,
        ProductSched,
        ProductAsc,
        ProductAscMan,
        ProductKanban,
        Assembly,
        Transfer,
        TransferMan,
        Project,
        ProjectMan,
        ProjContract,
        Purchase,
        PurchaseSched,
        PurchaseMan,
        EnterprisePlan
    }

    /// <summary>
    /// Member names and order match RelatedLineStatus exactly, so both yield identical numbers.
    /// Unknown is 0, then each warehouse and purchase status counts up from 1.
    /// </summary>
    public enum OrderedMaterialServiceCarLineStatus
    {
        Unknown,
        WhinhLstaPlanned,
        WhinhLstaOpen,
        WhinhLstaReceiptOpen,
        WhinhLstaReceived,
        WhinhLstaToBeInspected,
        WhinhLstaInspected,
        WhinhLstaAdviced,
        WhinhLstaPutAway,
        WhinhLstbPlanned,
        WhinhLstbOpen,
        WhinhLstbAdviced,
        WhinhLstbReleased,
        WhinhLstbPicked,
        WhinhLstbToBeInspected,
        WhinhLstbInspected,
        WhinhLstbStaged,
        WhinhLstbShipped,
        TdpurStatusOpen,
        TdpurStatusInProcess,
        TdpurStatusCompleted,
        TdpurStatusCanceled
    }

    /// <summary>
    /// Explicit, non-contiguous values: 5, 10, 12 and 15. Nothing is 0, so an unset PricingMethod
    /// matches no member.
    /// </summary>
    public enum PricingMethod
    {
        NotApplicable = 5,
        FixedActPr = 10,
        FixedOrderPr = 12,
        TimeMaterial = 15
    }

    public enum ReasonType
    {
        AcceptReject,
        AssignmentRej
    }

    public enum RelatedBusinessObjectType
    {
        Unknown,
        Wcs,
        Fco,
        Msq,
        Msc,
        Soc,
        Soq,
        Pla,
        Clm,
        Mnt,
        Wh,
        Fm,
        PurReq,
        Pur,
        Ci,
        Acp,
        Ship,
        Rec,
        CustClaim,
        SuppClaim,
        Ncr,
        Appointment,
        EppReq,
        Fracas
    }

    /// <summary>
    /// Kept identical in order to OrderedMaterialServiceCarLineStatus. Reordering either list would
    /// change what a given number means in only one of them.
    /// </summary>
    public enum RelatedLineStatus
    {
        Unknown,
        WhinhLstaPlanned,
        WhinhLstaOpen,
        WhinhLstaReceiptOpen,
        WhinhLstaReceived,
        WhinhLstaToBeInspected,
        WhinhLstaInspected,
        WhinhLstaAdviced,
        WhinhLstaPutAway,
        WhinhLstbPlanned,
        WhinhLstbOpen,
        WhinhLstbAdviced,
        WhinhLstbReleased,
        WhinhLstbPicked,
        WhinhLstbToBeInspected,
        WhinhLstbInspected,
        WhinhLstbStaged,
        WhinhLstbShipped,
        TdpurStatusOpen,
        TdpurStatusInProcess,
        TdpurStatusCompleted,
        TdpurStatusCanceled
    }

    /// <summary>
    /// Both is the first member and therefore the default, so an unset field reads as signed by
    /// both parties.
    /// </summary>
    public enum ReportSignedBy
    {
        Both,
        ServEngineer,
        Customer,
        None
    }

    public enum SerialHistoryOrderType
    {
        /// <summary>
        /// Unrelated is 0, so a history line with no order type set reads as unrelated.
        /// </summary>
        Unrelated,
        ServiceOrder,
        WorkOrder
    }

    public enum SerializedItemLocationType
    {
        NotAppl,
        Configuration,
        Warehouse,
        Location,
        Repairshop,
        Transit,
        Loaned
    }

    public enum SerializedItemStatus
    {
        Nota,
        Stup,
        Actv,
        Revi,
        Dftv,
        Wkcn,
        Tbrc,
        Removed,
        Superseded
    }

    public enum ServiceHoursCostType
    {
        Labo,
        Trav
    }

    /// <summary>
    /// Same members and order as ShipToType, so a ship-from value cast to ShipToType keeps its
    /// meaning while both stay aligned.
    /// </summary>
    public enum ShipFromType
    {
        Unknown,
        Warehouse,
        Partner,
        Project,
        WorkCenter
    }

    public enum ShipToType
    {
        Unknown,
        Warehouse,
        Partner,
        Project,
        WorkCenter
    }

    public enum SoldToBusinessPartnerStatus
    {
        Unknown,
        Active,
        Inactive,
        Potential
    }

    public enum TransactionType
    {
        General,
        ServOrder
    }

    public enum DeliverTo
    {
        Undetermined,
        ServiceCar,
        Location
    }

    /// <summary>
    /// Plain sequential values, unlike AssignedActivityStates, so members cannot be combined. It
    /// also has no Costed member.
    /// </summary>
    public enum VisitStatus
    {
        Unknown,
        Planned,
        Assigned,
        Rejected,
        Accepted,
        Started,
        Stopped,
        Completed,
        Finalized
    }

    /// <summary>
    /// A separate visit status with fewer states than VisitStatus. Its Free, Planned, Actual and
    /// Finalized are not numerically aligned with VisitStatus, so values need an explicit mapping
    /// rather than a cast.
    /// </summary>
    public enum LNVisitStatus
    {
        Unknown,
        Free,
        Planned,
        Actual,
        Finalized
    }

    public enum WarehouseType
    {
        Normal,
        Wip,
        Project,
        Service,
        SrvCustOwned,
        SrvReject,
        Consignment,
        ConsignmentOwn,
        Financial
    }

    public enum WarrantyType
    {
        NoWarranty,
        General,
        Serial
    }
}
namespace Dorveren.MobileX.MobileService.Core.Interfaces
{
    /// <summary>
    /// An activity is identified by ServiceOrderCode from IServiceOrderKey plus ActivityLineNumber.
    /// Every activity-level key below extends this one.
    /// </summary>
    public interface IActivityKey : IServiceOrderKey
    {
        int ActivityLineNumber { get; set; }
    }

    /// <summary>
    /// Carries both the composite key of order, activity and assignment line and a separate string
    /// AssignmentPk, so an assignment can be looked up either way.
    /// </summary>
    public interface IAssignment : IAssignmentKey, IActivityKey, IServiceOrderKey
    {
        string AssignmentPk { get; set; }
        string ActivityDescription { get; set; }
    }

    /// <summary>
    /// Three-part key: ServiceOrderCode, ActivityLineNumber, AssignmentLineNumber. Listing
    /// IServiceOrderKey again beside IActivityKey adds nothing, because IActivityKey already
    /// inherits it.
    /// </summary>
    public interface IAssignmentKey : IActivityKey, IServiceOrderKey
    {
        int AssignmentLineNumber { get; set; }
    }

    public interface ICall
    {
        string Pk { get; set; }
    }

    public interface ICallKey
    {
        string CallCode { get; set; }
    }

    /// <summary>
    /// The handlers OnPeriodChange and OnDataChange have the EventHandler signature, so they can be
    /// subscribed directly to the PeriodChanged and DataChanged events of this or another
    /// controller.
    /// </summary>
    public interface IHoursControllerViewModel : Common.Interfaces.IControllerViewModel, Common.IViewModel
    {
        event EventHandler PeriodChanged;
        event EventHandler DataChanged;

        string SelectedEmployeeCode { get; set; }
        DateTime SelectedLocalDate { get; set; }
        /// <summary>
        /// Nullable, so a period may be open or not yet computed. Callers must handle null before
        /// using these dates in arithmetic.
        /// </summary>
        DateTime? PeriodLocalStartDate { get; set; }
        DateTime? PeriodLocalEndDate { get; set; }
        string PeriodDisplayText { get; set; }

        /// <summary>
        /// Takes a count of weeks. Implementations decide the direction and whether PeriodChanged
        /// is raised.
        /// </summary>
        void ChangePeriod(int numberOfWeeks);
        void OnPeriodChange(object sender, EventArgs e);
        void OnDataChange(object sender, EventArgs e);

        /// <summary>
        /// The three weekly totals are separate properties with no computed link here, so an
        /// implementation must keep them consistent itself.
        /// </summary>
        TimeSpan TotalHoursPerWeek { get; set; }
        TimeSpan TotalNormalHoursPerWeek { get; set; }
        TimeSpan TotalOvertimeHoursPerWeek { get; set; }
    }

    /// <summary>
    /// The inspection is identified by a GUID string within its activity, not by a line number like
    /// the sibling keys.
    /// </summary>
    public interface IInspectionKey : IActivityKey, IServiceOrderKey
    {
        string InspectionGuid { get; set; }
    }

    public interface IInstallationGroupKey
    {
        string InstallationGroupCode { get; set; }
    }

    /// <summary>
    /// An installation line is identified by InstallationGroupCode plus Line.
    /// </summary>
    public interface IInstallationKey : IInstallationGroupKey
    {
        int Line { get; set; }
    }

    /// <summary>
    /// Exposes an amount twice: as separate value, currency code and display format properties, and
    /// as one LnAmount. CoveredBy likewise has an enum form and a string form.
    /// </summary>
    public interface IInvoiceAmount
    {
        double? InvoiceAmountValue { get; set; }
        string InvoiceAmountCurrencyCode { get; set; }
        string InvoiceAmountDisplayFormat { get; set; }
        string CoveredByString { get; set; }
        Entities.Cost.CoveredByEnum CoveredBy { get; set; }
        Common.ComplexTypes.LnAmount InvoiceAmount { get; set; }
    }

    public interface IMaterialCostKey : IActivityKey, IServiceOrderKey
    {
        int MaterialCostLineNumber { get; set; }
    }

    /// <summary>
    /// Six-part key built from warehouse, item, order origin as a string, order number, order line
    /// and line sequence. All six are needed to single out a line.
    /// </summary>
    public interface IOrderedMaterialServiceCarKey
    {
        string WarehouseCode { get; set; }
        string ItemCode { get; set; }
        string OrderOriginString { get; set; }
        string OrderNumber { get; set; }
        int OrderLineNumber { get; set; }
        int OrderLineSequenceNumber { get; set; }
    }

    /// <summary>
    /// Four-part key: the activity key plus material cost line and its sequence number, so one
    /// material cost line can carry several ordered-material sequences.
    /// </summary>
    public interface IOrderedMaterialServiceOrderKey : IActivityKey, IServiceOrderKey
    {
        int MaterialCostLineNumber { get; set; }
        int MaterialCostLineSequenceNumber { get; set; }
    }

    public interface IOtherCostKey : IActivityKey, IServiceOrderKey
    {
        int OtherCostLineNumber { get; set; }
    }

    /// <summary>
    /// A breakdown position is identified by the parent item, its serial number and an integer
    /// Position.
    /// </summary>
    public interface IPhysicalBreakdownKey
    {
        string ParentItem { get; set; }
        string ParentSerialNumber { get; set; }
        int Position { get; set; }
    }

    public interface ISerialHistory
    {
        string Pk { get; set; }
    }

    public interface ISerializedItemKey
    {
        string ItemCode { get; set; }
        string SerialNumber { get; set; }
    }

    public interface IServiceOrderKey
    {
        string ServiceOrderCode { get; set; }
    }

    /// <summary>
    /// LaborLineNumber is nullable, so a task key may have no labor line and rely on
    /// HoursAccountingPk instead.
    /// </summary>
    public interface ITaskKey : IActivityKey, IServiceOrderKey
    {
        int? LaborLineNumber { get; set; }
        string HoursAccountingPk { get; set; }
    }

    /// <summary>
    /// Extends IOtherCostKey, so a travel time entry is an other-cost line keyed by order, activity
    /// and other-cost line, plus an HoursAccountingPk.
    /// </summary>
    public interface ITravelTimeKey : IOtherCostKey, IActivityKey, IServiceOrderKey
    {
        string HoursAccountingPk { get; set; }
    }
}
namespace Dorveren.MobileX.MobileService.Core.Models
{
    /// <summary>
    /// None is first and therefore the default, so an unset change action means no change.
    /// </summary>
    public enum ChangeAction
    {
        None,
        Install,
        Remove,
        Replace
    }

    /// <summary>
    /// Identifies the selected entry in a serial history view by selection level, sub-item type and
    /// the primary key of the selected row.
    /// </summary>
    public interface ISerialHistoryInfoLogicalKeys
    {
        SerialHistorySelectionLevel SelectionLevel { get; set; }
        SerialHistorySubItemType SubItemType { get; set; }
        string SelectedPk { get; set; }
    }

    /// <summary>
    /// Joins the common validation, primary-key, property-bag and data-error contracts with the
    /// activity's own fields, so an implementing class must satisfy all of them.
    /// </summary>
    public interface IValidatableActivityModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        string ServiceOrderCode { get; set; }
        string ActivityDescription { get; set; }
        int ActivityLineNumber { get; set; }
        string ServiceTypeCode { get; set; }
        Entities.Activity.Status ActivityStatus { get; set; }
        string Item { get; set; }
        string SerialNumber { get; set; }
        string ActivityText { get; set; }
        string CoverageTypeCode { get; set; }
    }

    /// <summary>
    /// Inherits both IValidatableAssignmentModel and IValidatableActivityModel, which already list
    /// the common base interfaces, so the repeated base list adds no members.
    /// </summary>
    public interface IValidatableAssignmentActivityModel : IValidatableAssignmentModel, Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo, IValidatableActivityModel
    {
        /// <summary>
        /// Also declared in IValidatableActivityModel. A single public ServiceOrderCode property on
        /// an implementing class satisfies both; explicit implementations would need one per
        /// interface.
        /// </summary>
        string ServiceOrderCode { get; set; }
        Entities.ServiceOrder.Status ServiceOrderStatus { get; set; }
        string AssignmentPk { get; set; }
        string ActivityPk { get; set; }
        string ItemSignalCode { get; set; }
    }

    /// <summary>
    /// Planned and actual times come in pairs for travel and for work. All are nullable, so each
    /// may be unset independently.
    /// </summary>
    public interface IValidatableAssignmentModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        Entities.Assignment.Status AssignmentStatus { get; set; }
        DateTime? PlannedTravelStartTime { get; set; }
        DateTime? PlannedTravelFinishTime { get; set; }
        DateTime? ActualTravelStartTime { get; set; }
        DateTime? ActualTravelFinishTime { get; set; }
        DateTime? AssignmentPlannedStartTime { get; set; }
        DateTime? AssignmentPlannedFinishTime { get; set; }
        DateTime? ActualStartTime { get; set; }
        DateTime? ActualFinishTime { get; set; }
        string ServiceEngineerId { get; set; }
        int AssignmentLineNumber { get; set; }
        DateTime? AcceptTime { get; set; }
        /// <summary>
        /// Carries the entity state from the common layer, so callers can tell how the model
        /// differs from what is stored.
        /// </summary>
        Common.UpdatableEntityState State { get; set; }
    }

    public interface IValidatableCallModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        string CallCode { get; set; }
        DateTime? ReportedTime { get; set; }
        string Description { get; set; }
        bool HasLock { get; set; }
        DateTime? ReferenceActivityEffectiveTime { get; set; }
        DateTime? ReferenceActivityExpiryTime { get; set; }
        DateTime? EarliestStartTime { get; set; }
        DateTime? LatestFinishTime { get; set; }
        string Comment { get; set; }
        Entities.Call.Status CallStatus { get; set; }
    }

    /// <summary>
    /// Id is nullable and separate from the key supplied by IPrimaryKey. Amounts appear both as
    /// flattened value, currency and format fields and as LnAmount objects, as in IInvoiceAmount.
    /// </summary>
    public interface IValidatableHoursAccountingModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        int? Id { get; set; }

        string ServiceOrderCode { get; set; }
        int ActivityLineNumber { get; set; }

        /// <summary>
        /// Year and Period are nullable, so an hours accounting line can exist before it is
        /// assigned to a period.
        /// </summary>
        int? Year { get; set; }
        int? Period { get; set; }
        string ServiceEngineerId { get; set; }
        int HoursAccountingLineNumber { get; set; }
        int? LaborLineNumber { get; set; }
        int TravelLineNumber { get; set; }
        string DepartmentCode { get; set; }
        string ServiceTaskCode { get; set; }
        string LaborTypeCode { get; set; }
        DateTime? StartTime { get; set; }
        string TimeZone { get; set; }
        TimeSpan Duration { get; set; }
        double? InvoiceAmountValue { get; set; }
        string InvoiceAmountCurrencyCode { get; set; }
        string InvoiceAmountDisplayFormat { get; set; }
        double? TaxAmountValue { get; set; }
        string TaxAmountCurrencyCode { get; set; }
        string TaxAmountDisplayFormat { get; set; }
        string HoursAccountingText { get; set; }
        bool Processed { get; set; }
        string CostTypeString { get; set; }
        Entities.HoursAccountingCostType CostType { get; set; }
        string CoveredByString { get; set; }
        Entities.Cost.CoveredByEnum CoveredBy { get; set; }
        bool IsChecked { get; set; }
        Common.ComplexTypes.LnAmount InvoiceAmount { get; set; }
        Common.ComplexTypes.LnAmount TaxAmount { get; set; }
        TimeSpan EstimatedDuration { get; set; }
        DateTime? DefaultStartTime { get; set; }
        string HandledByCode { get; set; }
        bool IsHoursAccountingLine { get; set; }
        bool IsEstimated { get; set; }
        bool IsTravelStart { get; set; }
    }

    /// <summary>
    /// Mixes general and service-order hours: TransactionType selects which applies, with
    /// GeneralTaskCode for one and ServiceOrderCode, ServiceTaskCode and ActivityLineNumber for the
    /// other.
    /// </summary>
    public interface IValidatableHoursModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        int? Id { get; set; }
        string Pk { get; set; }

        string Employee { get; set; }
        int? Year { get; set; }
        int? Period { get; set; }
        Entities.TransactionType TransactionType { get; set; }
        int HoursLineNumber { get; set; }
        string LaborTypeCode { get; set; }
        DateTime? RegistrationDate { get; set; }
        /// <summary>
        /// Kept beside StartTime, so the start time as first recorded stays available after
        /// StartTime is edited.
        /// </summary>
        DateTime? OriginalStartTime { get; set; }
        DateTime? StartTime { get; set; }
        TimeSpan Duration { get; set; }
        bool Approved { get; set; }
        string GeneralTaskCode { get; set; }
        Entities.ServiceHoursCostType ServiceHoursCostType { get; set; }
        string ServiceTaskCode { get; set; }
        string ServiceOrderCode { get; set; }
        int ActivityLineNumber { get; set; }

        bool HasLock { get; set; }
    }

    /// <summary>
    /// Measured values exist in a numeric and an alphanumeric form, and InspectionStatus has a
    /// string twin in InspectionStatusString.
    /// </summary>
    public interface IValidatableInspectionModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        int ActivityLineNumber { get; set; }
        int? Id { get; set; }
        string InspectionGuid { get; set; }
        Entities.Inspection.Status InspectionStatus { get; set; }
        string InspectionStatusString { get; set; }
        bool IsChecked { get; set; }
        string ItemCode { get; set; }
        DateTime? MeasuredTime { get; set; }
        int MeasuredValueAlphaNumeric { get; set; }
        double? MeasuredValueNumeric { get; set; }
        string MeasurementCode { get; set; }
        string PositionCode { get; set; }
        string SerialNumber { get; set; }
        string ServiceOrderCode { get; set; }
        int SortLineNumber { get; set; }
        string Text { get; set; }
        DateTime? CreationDate { get; set; }
        string HandledByCode { get; set; }
    }

    /// <summary>
    /// An installation line keyed by InstallationGroupCode and Line, with IsSerialized and
    /// IsItemlessSerial flags beside the item and serial fields.
    /// </summary>
    public interface IValidatableInstallationModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        string InstallationGroupCode { get; set; }
        int Line { get; set; }
        string Item { get; set; }
        string SerialNumber { get; set; }
        int NumberOfItems { get; set; }
        Entities.InstallationStatus Status { get; set; }
        DateTime? StatusTime { get; set; }
        bool IsSerialized { get; set; }
        bool IsItemlessSerial { get; set; }
        bool HasLock { get; set; }
    }

    /// <summary>
    /// Each quantity appears as a raw nullable value and as an LnQuantity. Only OnOrder and Ordered
    /// carry their own unit code fields.
    /// </summary>
    public interface IValidatableInventoryModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        int? Id { get; set; }
        string Pk { get; set; }
        string WarehouseCode { get; set; }
        string ItemCode { get; set; }
        double? OnOrderQuantityValue { get; set; }
        string OnOrderQuantityUnitCode { get; set; }
        string OnOrderQuantityDisplayFormat { get; set; }
        Common.ComplexTypes.LnQuantity OnOrderQuantity { get; set; }
        double? ToOrderQuantityValue { get; set; }
        Common.ComplexTypes.LnQuantity ToOrderQuantity { get; set; }
        double? OrderedQuantityValue { get; set; }
        string OrderedQuantityUnitCode { get; set; }
        Common.ComplexTypes.LnQuantity OrderedQuantity { get; set; }
        double? LocalCumulativeQuantityValue { get; set; }
        Common.ComplexTypes.LnQuantity LocalCumulativeQuantity { get; set; }
        bool HasLock { get; set; }
    }

    /// <summary>
    /// Status and VisitReportSignedBy each have a string twin, StatusString and
    /// VisitReportSignedByString, that the implementation must keep in step with the enum value.
    /// </summary>
    public interface IValidatableLNVisitModel : Common.IValidatableModel, Common.Interfaces.IPrimaryKey, Common.IPropertyBagContainer, Common.INotifyValidationErrorInfo, System.ComponentModel.INotifyDataErrorInfo
    {
        DateTime? ActualFinishTime { get; set; }
        DateTime? ActualStartTime { get; set; }
        int? Id { get; set; }
        string LocationAddressCode { get; set; }
        string Pk { get; set; }
        string ServiceEngineerId { get; set; }
        string ServiceOrderCode { get; set; }
        Entities.LNVisitStatus Status { get; set; }
        string StatusString { get; set; }
        int VisitLineNumber { get; set; }
        string VisitReportLocation { get; set; }
        Entities.ReportSignedBy VisitReportSignedBy { get; set; }
        string VisitReportSignedByString { get; set; }
        string ServiceDepartment { get; set; }
        string VisitReportTempfile { get; set; }
    }
}
