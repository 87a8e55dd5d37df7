/*
 * Defines message types that are published and received through TinyMessenger, plus two argument
 * classes that some of them carry. Each message is a GenericTinyMessage subclass whose constructor
 * forwards a sender and a content payload to the base class. Messages that need no data pass null
 * as content, so subscribers react only to the message type. Other messages carry a key string, a
 * Status value, or a view model or model instance for the receiver to act on. Of the two argument
 * classes, only OrderedMaterialServiceCarArgs resolves the item's display text when it is
 * constructed.
 */
namespace Dorveren.MobileX.MobileService.Core.App
{
	using static Dorveren.MobileX.MobileService.Core.Entities.Assignment;
	using TinyMessenger;

	public class OrderedMaterialServiceCarArgs
	{
		/// <summary>
		/// Both codes are stored unchanged, and the display text is derived from itemCode.
		/// </summary>
		public OrderedMaterialServiceCarArgs(string serviceCarWarehouseCode, string itemCode)
		{
			ServiceCarWarehouseCode = serviceCarWarehouseCode;
			ItemCode = itemCode;
			// Looks in the items AppCore returns for the "NoBenchStock" filter for the first one
			// whose Code equals itemCode. If none matches, the null-conditional leaves
			// ItemDisplayText null instead of throwing. The lookup runs again each time an
			// instance is built.
			ItemDisplayText = AppCore.GetFilteredItems("NoBenchStock").Find(x => x.Code == itemCode)?.DisplayText;
		}
		public string ServiceCarWarehouseCode { get; set; }
		public string ItemCode { get; set; }
		public string ItemDisplayText { get; set; }
	}

	/// <summary>
	/// Subscribers receive the service order code and the item code together in one
	/// OrderedMaterialServiceOrderArgs payload.
	/// </summary>
	public class StartOrderedMaterialServiceOrder : GenericTinyMessage<OrderedMaterialServiceOrderArgs>
	{
		public StartOrderedMaterialServiceOrder(object sender, OrderedMaterialServiceOrderArgs args) : base(sender, args)
		{
		}
	}

	public class OrderedMaterialServiceOrderArgs
	{
		/// <summary>
		/// Both codes default to null, so an instance can be created empty and filled in later
		/// through the setters.
		/// </summary>
		public OrderedMaterialServiceOrderArgs(string serviceOrderCode = null, string itemCode = null)
		{
			ServiceOrderCode = serviceOrderCode;
			ItemCode = itemCode;
		}
		public string ServiceOrderCode { get; set; }
		public string ItemCode { get; set; }
		/// <summary>
		/// The constructor does not resolve this value, unlike in OrderedMaterialServiceCarArgs, so
		/// it stays null until a caller assigns it.
		/// </summary>
		public string ItemDisplayText { get; set; }
	}

	/// <summary>
	/// The string type argument only satisfies the generic base class. Content is always null here
	/// and in the other sender-only messages.
	/// </summary>
	public class VisitSelectAllInitiated : GenericTinyMessage<string>
	{
		public VisitSelectAllInitiated(object sender) : base(sender, null) { }
	}

	/// <summary>
	/// Status is the type nested in Assignment, which the using static directive makes reachable
	/// without qualification. The payload is the status to save.
	/// </summary>
	public class VisitSaveStatusInitiated : GenericTinyMessage<Status>
	{
		public VisitSaveStatusInitiated(object sender, Status assignmentStatus) : base(sender, assignmentStatus) { }
	}

	public class ReselectMenuItem : GenericTinyMessage<string>
	{
		public ReselectMenuItem(object sender) : base(sender, null) { }
	}

	public class OtherCostEditInitiated : GenericTinyMessage<string>
	{
		public OtherCostEditInitiated(object sender) : base(sender, null) { }
	}

	public class OtherCostDeleteInitiated : GenericTinyMessage<string>
	{
		public OtherCostDeleteInitiated(object sender) : base(sender, null) { }
	}

	public class TaskAndInspectionEditInitiated : GenericTinyMessage<string>
	{
		public TaskAndInspectionEditInitiated(object sender) : base(sender, null) { }
	}

	public class TaskAndInspectionDeleteCommand : GenericTinyMessage<string>
	{
		public TaskAndInspectionDeleteCommand(object sender) : base(sender, null) { }
	}

	public class TaskEditCommand : GenericTinyMessage<ViewModels.ActivityTaskItemViewModel>
	{
		public TaskEditCommand(object sender, ViewModels.ActivityTaskItemViewModel viewModel) : base(sender, viewModel) { }
	}

	public class InspectionEditCommand : GenericTinyMessage<ViewModels.ActivityInspectionItemViewModel>
	{
		public InspectionEditCommand(object sender, ViewModels.ActivityInspectionItemViewModel viewModel) : base(sender, viewModel) { }
	}

	public class RefreshTaskCommand : GenericTinyMessage<string>
	{
		public RefreshTaskCommand(object sender) : base(sender, null) { }
	}

	public class RefreshInspectionCommand : GenericTinyMessage<string>
	{
		public RefreshInspectionCommand(object sender) : base(sender, null) { }
	}

	public class RefreshOtherCostCommand : GenericTinyMessage<string>
	{
		public RefreshOtherCostCommand(object sender) : base(sender, null) { }
	}

	public class SubmitOtherCostsCommand : GenericTinyMessage<string>
	{
		public SubmitOtherCostsCommand (object sender) : base(sender, null) { }
	}

	/// <summary>
	/// The payload is the selection object, passed on exactly as the sender built it.
	/// </summary>
	public class EditOtherCostTypeCommand : GenericTinyMessage<ActivityOtherCostListItemViewModelSelection>
	{
		public EditOtherCostTypeCommand (object sender, ActivityOtherCostListItemViewModelSelection viewModelSelection) : base(sender, viewModelSelection) { }
	}

	public class EditOtherCostsCommand : GenericTinyMessage<string>
	{
		/// <summary>
		/// The Pk argument is forwarded unchanged as the message content.
		/// </summary>
		public EditOtherCostsCommand (object sender, string Pk) : base(sender, Pk) {}
	}

	public class EditTravelCostsCommand : GenericTinyMessage<string>
	{
		public EditTravelCostsCommand(object sender, string Pk) : base(sender, Pk) { }
	}

	public class NewTravelTimeCommand : GenericTinyMessage<string>
	{
		public NewTravelTimeCommand(object sender) : base(sender, null) { }
	}

	public class RefreshTravelTimeCommand : GenericTinyMessage<string>
	{
		public RefreshTravelTimeCommand(object sender) : base(sender, null) { }
	}

	/// <summary>
	/// Carries the travel time item view model itself, so the receiver gets the instance and not a
	/// key.
	/// </summary>
	public class EditTravelTimeCommand : GenericTinyMessage<ViewModels.ActivityTravelTimeItemViewModel>
	{
		public EditTravelTimeCommand(object sender, ViewModels.ActivityTravelTimeItemViewModel activityTravelTimeListItemViewModel) : base(sender, activityTravelTimeListItemViewModel) { }
	}

	/// <summary>
	/// Carries the other cost type view model that was selected.
	/// </summary>
	public class SelectedOtherCostTypeChanged : GenericTinyMessage<ViewModels.ActivityNewOtherCostTypeViewModel>
	{
		public SelectedOtherCostTypeChanged(object sender, ViewModels.ActivityNewOtherCostTypeViewModel activityNewOtherCostTypeViewModel) : base(sender, activityNewOtherCostTypeViewModel) { }
	}

	public class SubmitMaterialCostsCommand : GenericTinyMessage<string>
	{
		public SubmitMaterialCostsCommand(object sender) : base(sender, null) { }
	}

	public class RefreshMaterialCostCommand : GenericTinyMessage<string>
	{
		public RefreshMaterialCostCommand(object sender) : base(sender, null) { }
	}

	public class MaterialCostSelectAllInitiated : GenericTinyMessage<string>
	{
		public MaterialCostSelectAllInitiated(object sender) : base(sender, null) { }
	}

	public class MaterialCostUnselectAllInitiated : GenericTinyMessage<string>
	{
		public MaterialCostUnselectAllInitiated(object sender) : base(sender, null) { }
	}
	public class MaterialCostEditInitiated : GenericTinyMessage<string>
	{
		public MaterialCostEditInitiated(object sender) : base(sender, null) { }
	}

	public class MaterialCostDeleteInitiated : GenericTinyMessage<string>
	{
		public MaterialCostDeleteInitiated(object sender) : base(sender, null) { }
	}

	public class EditMaterialCostCommand : GenericTinyMessage<Models.ActivityMaterialCostItemModel>
    {
        /// <summary>
        /// The payload is the material cost item model itself, unlike the material cost messages
        /// above it, which carry no content.
        /// </summary>
        public EditMaterialCostCommand(object sender, Models.ActivityMaterialCostItemModel othercostitem) : base(sender, othercostitem) { }
    }
}
