/*
 * Holds the string keys for company parameters, user settings, user authorizations and warehouse
 * data, gathered into four static lists, and defines the TinyMessenger message types that pass
 * payloads between publishers and subscribers. Each message class passes a sender and a content
 * value to GenericTinyMessage<T>, which exposes them to subscribers; a few add argument classes or
 * an extra field. Messages that carry no data pass null as content. Some messages build their own
 * sender, either a new EventBusMessages instance or the string "Static", so subscribers cannot use
 * the sender to tell where those messages came from.
 */
using System;
using System.Collections.Generic;
using TinyMessenger;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.App
{
	/// <summary>
	/// Groups the key constants into four public static lists. Each list is an ordinary
	/// List&lt;string&gt; created once, when the class is first used, so any change made through
	/// one of these fields is seen by every later reader.
	/// </summary>
	public class CompanyPreferenceHelper
	{
		/// <summary>
		/// The constant names and their values differ in places, so code must compare against the
		/// value, not the constant's name. For example, DMS_IMPLEMENTED_KEY holds "DmsImplemented".
		/// </summary>
		public const string DEFAULT_LABOR_TYPE_KEY = "DefaultLaborType";
		public const string TRAVEL_DISTANCE_UNIT_KEY = "TravelDistanceUnit";
		public const string TRAVEL_TASK_CODE_KEY = "TravelTaskCode";
		public const string TRAVEL_DISTANCE_LINES_KEY = "TravelDistanceLines";
		public const string TRAVEL_TIME_LINES_KEY = "TravelTimeLines";
		public const string TRAVEL_CALLOUT_LINES_KEY = "TravelCalloutLines";
		public const string TRAVEL_TOTAL_LINES_KEY = "TravelTotalLines";
		public const string GENERATE_TRAVEL_LINES_KEY = "GenerateTravelLines";
		public const string USE_INSPECTIONS_KEY = "UseInspections";
		public const string USE_DIAGNOSTICS_KEY = "UseDiagnostics";
		public const string DMS_IMPLEMENTED_KEY = "DmsImplemented";
		public const string EXTERNAL_OWNERSHIP_IMPLEMENTED_KEY = "ExternalOwnershipImplemented";
		public const string LOT_CONTROL_IN_USE_KEY = "LotControlInUse";
		public const string TRAVEL_LINE_IS_MANDATORY_KEY = "TravelLineIsMandatory";
		public const string LABOR_LINE_IS_MANDATORY_KEY = "LaborLineIsMandatory";
		public const string MEASURED_VALUE_DISPLAY_FORMAT = "MeasuredValueDisplayFormat";
		public const string SERVICE_TYPE_MANUAL_ORDER = "ServiceTypeManualOrder";
		public const string MULTI_SITE_ACTIVE_KEY = "MultiSiteActive";
		public const string SHOW_COSTED_SERVICE_ORDERS_KEY = "ShowCostedServiceOrders";
		public const string VISIT_REPORT_SIGNING_BY_CUSTOMER = "VisitReportSigningByCustomer";
		public const string VISIT_REPORT_SIGNING_BY_ENGINEER = "VisitReportSigningByServiceEngineer";

		/// <summary>
		/// These ten keys, in this order, make up UserSettings below.
		/// </summary>
		public const string SERVICE_DEPARTMENT_KEY = "ServiceDepartment";
		public const string DEPARTMENT_WAREHOUSE_KEY = "DepartmentWarehouse";
		public const string FINANCIAL_COMPANY = "FinancialCompany";
		public const string LOCAL_CURRENCY = "LocalCurrency";
		public const string LOCAL_CURRENCY_DISPLAY_FORMAT = "LocalCurrencyDisplayFormat";
		public const string USER_LANGUAGE_CODE = "UserLanguageCode";
		public const string SERVICE_CAR_KEY = "ServiceCar";
		public const string CAR_WAREHOUSE_KEY = "CarWarehouse";
		public const string SERVICE_AREA_KEY = "ServiceArea";
		public const string AREA_WAREHOUSE_KEY = "AreaWarehouse";

		/// <summary>
		/// These seventeen keys, followed by the ten material keys further down, make up
		/// UserAuthorizations.
		/// </summary>
		public const string CREATE_ORDER_KEY = "CreateOrder";
		public const string CREATE_ASSIGNMENT_KEY = "CreateAssignment";
		public const string ACCEPT_ASSIGNMENT_KEY = "AcceptAssignment";
		public const string REPORT_COMPLETE_ASSIGNMENT_KEY = "ReportCompleteAssignment";
		public const string REPORT_COMPLETE_ORDER_KEY = "ReportCompleteOrder";
		public const string HOURS_REQUIRED_KEY = "HoursRequired";
		public const string PROBLEM_CODE_REQUIRED_KEY = "ProblemCodeRequired";
		public const string SOLUTION_CODE_REQUIRED_KEY = "SolutionCodeRequired";
		public const string CREATE_MATERIAL_LINE_KEY = "CreateMaterialLine";
		public const string CREATE_OTHER_LINE_KEY = "CreateOtherLine";
		public const string CREATE_TRAVEL_LINE_KEY = "CreateTravelLine";
		public const string REGISTER_HOURS_KEY = "RegisterHours";
		/// <summary>
		/// The constant's name and its value differ in spelling, so a lookup by the literal
		/// "ChangeCostPrice" matches this key.
		/// </summary>
		public const string CHANGE_COST_PRIC_KEY = "ChangeCostPrice";
		public const string USE_ALL_WAREHOUSES_KEY = "UseAllWarehouses";
		public const string RESCHEDULE_VISITS_KEY = "RescheduleVisits";
		public const string CREATE_SERIALS_KEY = "CreateSerials";
		public const string UPDATE_INSTALLATION_GROUPS_KEY = "UpdateInstallationGroups";

		/// <summary>
		/// None of these four keys is placed in any of the lists below, so code that walks those
		/// lists never reaches them.
		/// </summary>
		public const string APP_SETTINGS_CODE = "AppSettingsCode";
		public const string ALLOW_CHANGING_FINALIZED_VISIT = "AllowChangingFinalizedVisit";
		public const string UPDATE_PHYSICAL_BREAKDOWN_KEY = "UpdatePhysicalBreakdown";
		public const string UPDATE_PHYSICAL_BREAKDOWN_FROM_SERVICE_ORDER_MATERIAL_KEY = "UpdatePhysicalBreakdownFromServiceOrderMaterial";

		/// <summary>
		/// Although these ten keys sit in their own block, they belong to UserAuthorizations, not
		/// to a separate list.
		/// </summary>
		public const string MATERIAL_SOURCE_FROM_CAR_IS_ALLOWED_KEY = "MaterialSourceFromCarIsAllowed";
		public const string MATERIAL_SOURCE_FROM_CUSTOMERS_INVENTORY_IS_ALLOWED_KEY = "MaterialSourceFromCustomersInventoryIsAllowed";
		public const string MATERIAL_SOURCE_ON_LOCATION_IS_ALLOWED_KEY = "MaterialSourceOnLocationIsAllowed";
		public const string MATERIAL_SOURCE_ON_ORDER_TO_LOCATION_IS_ALLOWED_KEY = "MaterialSourceOnOrderToLocationIsAllowed";
		public const string MATERIAL_SOURCE_ON_ORDER_TO_SERVICE_CAR_IS_ALLOWED_KEY = "MaterialSourceOnOrderToServiceCarIsAllowed";
		public const string MATERIAL_SOURCE_LOCAL_PURCHASE_IS_ALLOWED_KEY = "MaterialSourceLocalPurchaseIsAllowed";
		public const string MATERIAL_SOURCE_FROM_RENTAL_IS_ALLOWED_KEY = "MaterialSourceFromRentalIsAllowed";
		public const string MATERIAL_RETURN_BY_CAR_IS_ALLOWED_KEY = "MaterialReturnByCarIsAllowed";
		public const string MATERIAL_RETURN_FROM_LOCATION_IS_ALLOWED_KEY = "MaterialReturnFromLocationIsAllowed";
		public const string MATERIAL_RETURN_TO_SCRAP_IS_ALLOWED_KEY = "MaterialReturnToScrapIsAllowed";
		/// <summary>
		/// WAREHOUSE_CODE_KEY is the only entry in the Warehouses list.
		/// </summary>
		public const string WAREHOUSE_CODE_KEY = "WarehouseCode";

		/// <summary>
		/// Contains all 21 keys declared from DEFAULT_LABOR_TYPE_KEY through
		/// VISIT_REPORT_SIGNING_BY_ENGINEER, in the same order. A key added to that block is not
		/// included here unless it is also added to this list.
		/// </summary>
		public static List<string> CompanyParameters = new List<string>() {
			DEFAULT_LABOR_TYPE_KEY,
			TRAVEL_DISTANCE_UNIT_KEY,
			TRAVEL_TASK_CODE_KEY,
			TRAVEL_DISTANCE_LINES_KEY,
			TRAVEL_TIME_LINES_KEY,
			TRAVEL_CALLOUT_LINES_KEY,
			TRAVEL_TOTAL_LINES_KEY,
			GENERATE_TRAVEL_LINES_KEY,
			USE_INSPECTIONS_KEY,
			USE_DIAGNOSTICS_KEY,
			DMS_IMPLEMENTED_KEY,
			EXTERNAL_OWNERSHIP_IMPLEMENTED_KEY,
			LOT_CONTROL_IN_USE_KEY,
			TRAVEL_LINE_IS_MANDATORY_KEY,
			LABOR_LINE_IS_MANDATORY_KEY,
			MEASURED_VALUE_DISPLAY_FORMAT,
			SERVICE_TYPE_MANUAL_ORDER,
			MULTI_SITE_ACTIVE_KEY,
			SHOW_COSTED_SERVICE_ORDERS_KEY,
			VISIT_REPORT_SIGNING_BY_CUSTOMER,
			VISIT_REPORT_SIGNING_BY_ENGINEER,
		};

		/// <summary>
		/// Holds 10 keys. The field is not readonly, so assigning a new list replaces it for every
		/// reader.
		/// </summary>
		public static List<string> UserSettings = new List<string>()
		{
			SERVICE_DEPARTMENT_KEY,
			DEPARTMENT_WAREHOUSE_KEY,
			FINANCIAL_COMPANY,
			LOCAL_CURRENCY,
			LOCAL_CURRENCY_DISPLAY_FORMAT,
			USER_LANGUAGE_CODE,
			SERVICE_CAR_KEY,
			CAR_WAREHOUSE_KEY,
			SERVICE_AREA_KEY,
			AREA_WAREHOUSE_KEY,
		};

		/// <summary>
		/// Holds 27 keys: 17 from CREATE_ORDER_KEY through UPDATE_INSTALLATION_GROUPS_KEY, then the
		/// 10 material source and return keys.
		/// </summary>
		public static List<string> UserAuthorizations = new List<string>()
		{
			CREATE_ORDER_KEY,
			CREATE_ASSIGNMENT_KEY,
			ACCEPT_ASSIGNMENT_KEY,
			REPORT_COMPLETE_ASSIGNMENT_KEY,
			REPORT_COMPLETE_ORDER_KEY,
			HOURS_REQUIRED_KEY,
			PROBLEM_CODE_REQUIRED_KEY,
			SOLUTION_CODE_REQUIRED_KEY,
			CREATE_MATERIAL_LINE_KEY,
			CREATE_OTHER_LINE_KEY,
			CREATE_TRAVEL_LINE_KEY,
			REGISTER_HOURS_KEY,
			CHANGE_COST_PRIC_KEY,
			USE_ALL_WAREHOUSES_KEY,
			RESCHEDULE_VISITS_KEY,
			CREATE_SERIALS_KEY,
			UPDATE_INSTALLATION_GROUPS_KEY,
			MATERIAL_SOURCE_FROM_CAR_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_FROM_CUSTOMERS_INVENTORY_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_ON_LOCATION_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_ON_ORDER_TO_LOCATION_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_ON_ORDER_TO_SERVICE_CAR_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_LOCAL_PURCHASE_IS_ALLOWED_KEY,
			MATERIAL_SOURCE_FROM_RENTAL_IS_ALLOWED_KEY,
			MATERIAL_RETURN_BY_CAR_IS_ALLOWED_KEY,
			MATERIAL_RETURN_FROM_LOCATION_IS_ALLOWED_KEY,
			MATERIAL_RETURN_TO_SCRAP_IS_ALLOWED_KEY,
		};

		/// <summary>
		/// A list with one entry, so walking it yields only "WarehouseCode".
		/// </summary>
		public static List<string> Warehouses = new List<string>()
		{
			WAREHOUSE_CODE_KEY,
		};
	}

	/// <summary>
	/// Has no members and is not public. ReshowAgenda and DisposeOverlay each create a new instance
	/// to use as the sender, so no two of those messages share a sender object.
	/// </summary>
	class EventBusMessages
	{
	}

	/// <summary>
	/// Delivers the selected assignment's view model as Content. Subscribers receive that exact
	/// object, not a copy.
	/// </summary>
	public class AssignmentListItemSelectionChanged : GenericTinyMessage<AssignmentListItemViewModel>
	{
		public AssignmentListItemSelectionChanged(object sender, AssignmentListItemViewModel content)
			: base(sender, content)
		{
		}
	}

	public class VisitListItemSelectionChanged : GenericTinyMessage<VisitListItemViewModel>
	{
		public VisitListItemSelectionChanged(object sender, VisitListItemViewModel content)
			: base(sender, content)
		{
		}
	}

	/// <summary>
	/// Content is the definition as a plain string. No format is checked here.
	/// </summary>
	public class ScheduleViewDefinitionChanged : GenericTinyMessage<string>
	{
		public ScheduleViewDefinitionChanged(object sender, string content)
			: base(sender, content)
		{
		}
	}

	public class PeriodChanged : GenericTinyMessage<PeriodChangeInfo>
	{
		public PeriodChanged(object sender, PeriodChangeInfo content)
			: base(sender, content)
		{
		}
	}

	public class FilterChanged : GenericTinyMessage<FilterChangedArgs>
	{
		public FilterChanged(object sender, FilterChangedArgs content)
			: base(sender, content)
		{
		}
	}

	/// <summary>
	/// Payload for FilterChanged. Both values are stored as given, with no null or empty check, so
	/// subscribers must handle either being null.
	/// </summary>
	public class FilterChangedArgs
	{
		public FilterChangedArgs(string visitStatusFilter, string searchText)
		{
			VisitStatusFilter = visitStatusFilter;
			SearchText = searchText;
		}

		public string VisitStatusFilter { get; set; }
		public string SearchText { get; set; }
	}

	/// <summary>
	/// Has only a sender parameter, so Content is always null. The string type argument carries no
	/// data.
	/// </summary>
	public class RefreshVisits : GenericTinyMessage<string>
	{
		public RefreshVisits(object sender)
			: base(sender, null)
		{
		}
	}

	/// <summary>
	/// Passes the list object itself, so a subscriber that changes it also changes the publisher's
	/// list.
	/// </summary>
	public class VisitsRefreshed : GenericTinyMessage<List<VisitListItemModel>>
	{
		public VisitsRefreshed(object sender, List<VisitListItemModel> visits)
			: base(sender, visits)
		{
		}
	}

	/// <summary>
	/// Content is the view model whose list was refreshed. RefreshType is a public field, set once
	/// in the constructor and still writable afterwards; it tells subscribers which of the two enum
	/// cases caused the refresh.
	/// </summary>
	public class ListItemsRefreshed : GenericTinyMessage<Common.ViewModel>
	{
		public enum ListRefreshType
		{
			Source,
			Filter
		}

		public ListRefreshType RefreshType;

		public ListItemsRefreshed(object sender, Common.ViewModel viewModel, ListRefreshType refreshType)
			: base(sender, viewModel)
		{
			RefreshType = refreshType;
		}
	}

	public class VisitInitiated : GenericTinyMessage<VisitModel>
	{
		public VisitInitiated(object sender, VisitModel content)
			: base(sender, content)
		{
		}
	}

	/// <summary>
	/// The payload is an Int32, so Content cannot be null. It defaults to 0 only if a caller passes
	/// 0.
	/// </summary>
	public class VisitClosed : GenericTinyMessage<Int32>
	{
		public VisitClosed(object sender, Int32 content)
			: base(sender, content)
		{
		}
	}

	public class ActivityInitiated : GenericTinyMessage<AssignmentModel>
	{
		public ActivityInitiated(object sender, AssignmentModel content)
			: base(sender, content)
		{
		}
	}

	public class ActivityStarted : GenericTinyMessage<VisitModel>
	{
		public ActivityStarted(object sender, VisitModel content)
			: base(sender, content)
		{
		}
	}

	/// <summary>
	/// Content is typed as the key interface, so subscribers get only what that interface exposes,
	/// not a full assignment model.
	/// </summary>
	public class ActivityClosed : GenericTinyMessage<Interfaces.IAssignmentKey>
	{
		public ActivityClosed(object sender, Interfaces.IAssignmentKey content)
			: base(sender, content)
		{
		}
	}

	public class NewActivityCompleted : GenericTinyMessage<String>
	{
		public NewActivityCompleted(object sender, String content)
			: base(sender, content)
		{
		}
	}

	public class RefreshAgenda : GenericTinyMessage<String>
	{
		public RefreshAgenda(object sender, String content)
			: base(sender, content)
		{
		}
	}

	/// <summary>
	/// Same shape as RefreshAgenda, but takes no content; Content is always null.
	/// </summary>
	public class DeferredRefreshAgenda : GenericTinyMessage<String>
	{
		public DeferredRefreshAgenda(object sender)
			: base(sender, null)
		{
		}
	}

	/// <summary>
	/// Always sends null content. By contrast, VirtualTablesRebuild below may carry a source
	/// string.
	/// </summary>
	public class RebuildVirtualTables : GenericTinyMessage<String>
	{
		public RebuildVirtualTables(object sender)
			: base(sender, null)
		{
		}
	}

	public class VirtualTablesRebuild : GenericTinyMessage<String>
	{
		/// <summary>
		/// The source defaults to null when it is omitted, so subscribers must allow a null
		/// Content.
		/// </summary>
		public VirtualTablesRebuild(object sender, String source = null)
			: base(sender, source)
		{
		}
	}

	public class SelectedServiceOrderSynced : GenericTinyMessage<String>
	{
		public SelectedServiceOrderSynced(object sender)
			: base(sender, null)
		{
		}
	}

	public class ReshowAgenda : GenericTinyMessage<String>
	{
		/// <summary>
		/// Callers supply no sender. A fresh EventBusMessages object is used instead, and Content
		/// is null.
		/// </summary>
		public ReshowAgenda() : base(new EventBusMessages(), null)
		{
		}
	}

	public class ShowOverlayView : GenericTinyMessage<OverlayView>
	{
		/// <summary>
		/// Every instance uses the same string "Static" as its sender, whoever publishes it. The
		/// overlay view is the content.
		/// </summary>
		public ShowOverlayView(OverlayView view) : base("Static", view)
		{
		}
	}

	public class ShowDocumentsForInspectionOverlayView : GenericTinyMessage<DocumentsForInspectionOverlayViewArgs>
	{
		/// <summary>
		/// Same fixed "Static" sender as ShowOverlayView. The payload bundles the overlay with
		/// inspection details.
		/// </summary>
		public ShowDocumentsForInspectionOverlayView(DocumentsForInspectionOverlayViewArgs view) : base("Static", view)
		{
		}
	}

	public class DisposeOverlay : GenericTinyMessage<String>
	{
		/// <summary>
		/// Like ReshowAgenda, it builds its own sender and carries null content. Subscribers react
		/// to the message type alone.
		/// </summary>
		public DisposeOverlay() : base(new EventBusMessages(), null)
		{
		}
	}

	public class StartSerialHistory : GenericTinyMessage<SerialHistoryArgs>
	{
		public StartSerialHistory(object sender, SerialHistoryArgs args) : base(sender, args)
		{
		}
	}

	/// <summary>
	/// Carries the item code and serial number code for StartSerialHistory. Both are stored
	/// unchecked and can be changed after construction.
	/// </summary>
	public class SerialHistoryArgs
	{
		public SerialHistoryArgs(String itemCode, String serialNumberCode)
		{
			ItemCode = itemCode;
			SerialNumberCode = serialNumberCode;
		}
		public String ItemCode { get; set; }
		public String SerialNumberCode { get; set; }
	}

	/// <summary>
	/// Pairs an OverlayView with an inspection identifier string and a flag marking a local
	/// inspection instance. All three properties are settable after construction.
	/// </summary>
	public class DocumentsForInspectionOverlayViewArgs
	{
		public DocumentsForInspectionOverlayViewArgs(OverlayView overlayView, String inspectionGuid, bool isLocalInspectionInstance)
		{
			OverlayView = overlayView;
			InspectionGuid = inspectionGuid;
			IsLocalInspectionInstance = isLocalInspectionInstance;
		}
		public OverlayView OverlayView { get; set; }
		public String InspectionGuid { get; set; }
		public bool IsLocalInspectionInstance { get; set; }
	}

	public class StartOrderedMaterialServiceCar : GenericTinyMessage<OrderedMaterialServiceCarArgs>
	{
		/// <summary>
		/// Content is an OrderedMaterialServiceCarArgs instance, passed to subscribers unchanged.
		/// </summary>
		public StartOrderedMaterialServiceCar(object sender, OrderedMaterialServiceCarArgs args) : base(sender, args)
		{
		}
	}
}
