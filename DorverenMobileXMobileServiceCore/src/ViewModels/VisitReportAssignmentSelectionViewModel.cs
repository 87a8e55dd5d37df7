/*
 * Builds the list of assignments that can be ticked under a visit report header.
 * VisitReportAssignmentSelectionViewModel.Refresh loads the item models for a visit and wraps each
 * one in a row view model. It then groups runs of rows that share a GroupId into TopItems, and
 * carries checked states over from the list it replaces. Group children hold the header view
 * model, so ticking one makes the header recompute whether submit is enabled. The selection view
 * model also holds a SelectedServiceOrderSynced subscription whose callback refreshes it, and
 * Dispose releases that subscription.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System.Collections.Generic;
using System.Linq;
using TinyMessenger;


namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// One assignment row, or, when built by ComposeTopItems, a group header whose children sit in
    /// VisitReportAssignmentSelectionItems; enumerating the object yields those children.
    /// </summary>
    public class VisitReportAssignmentSelectionItemViewModel : ListItemViewModel, System.Collections.IEnumerable
    {
        public List<VisitReportAssignmentSelectionItemViewModel> VisitReportAssignmentSelectionItems { get; set; }
        /// <summary>
        /// Set only through the constructor: rows built by the static Refresh get none, while group
        /// children built by ComposeTopItems receive the header view model.
        /// </summary>
        private VisitReportAssignmentHeaderViewModel ParentViewModel = null;

        public VisitReportAssignmentSelectionItemViewModel(VisitReportAssignmentSelectionItemModel assignmentSelectionItemModel = null, VisitReportAssignmentHeaderViewModel parentItem = null)
        {
            ParentViewModel = parentItem;

            AssignmentSelectionItemModel = assignmentSelectionItemModel;
        }


        public VisitReportAssignmentSelectionItemModel AssignmentSelectionItemModel
        {
            get { return GetValue<VisitReportAssignmentSelectionItemModel>(nameof(AssignmentSelectionItemModel)); }
            set { SetValue<VisitReportAssignmentSelectionItemModel>(nameof(AssignmentSelectionItemModel), value); }
        }

        public VisitReportAssignmentSelectionItemModel TopItem { get; set; }

        /// <summary>
        /// Reads true only when the model's IsChecked equals true. Setting it writes the model and
        /// then asks the parent header to recompute IsSubmitEnabled, which scans the selection list
        /// for any checked row.
        /// </summary>
        public bool IsActualVisitChecked
        {
            get
            {
                if (AssignmentSelectionItemModel.IsChecked == true) return true;
                return false;
            }
            set
            {
                AssignmentSelectionItemModel.IsChecked = value;
                ParentViewModel.SetSubmitEnabled();
            }
        }

        public string ItemSerialDisplayText
        {
            get {
                // Without a model the text is an empty string rather than a composed identifier.
                if (AssignmentSelectionItemModel == null) return "";

                return Common.Model.ComposeReadableIdentifier(typeof(Item).Name, AssignmentSelectionItemModel.Item,
                                                                           AssignmentSelectionItemModel.SerialNumber,
                                                                           AssignmentSelectionItemModel.ItemDescription);
            }
            // The setter ignores its value, so the text always comes from the model.
            set { }
        }
        public string ServiceEngineerDisplayText
        {
            get
            {
                if (AssignmentSelectionItemModel == null) return "";

                return Common.Model.ComposeReadableIdentifier(typeof(Common.Entities.Employee).Name, AssignmentSelectionItemModel.ServiceEngineerId,
                                                                            AssignmentSelectionItemModel.EmployeeName);
            }
            set { }
        }

        /// <summary>
        /// True when no model is attached; otherwise true only for rows whose AssignmentStatus is
        /// Completed. Refresh reads this to decide whether a checked state may be carried over to a
        /// reloaded row.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                if (AssignmentSelectionItemModel == null) return true;

                // Completed service orders are created in the backend ie not editable
                return AssignmentSelectionItemModel.AssignmentStatus == Assignment.Status.Completed;
            }
            set { }
        }
        public bool IsOtherServiceEngineerAssignment
        {
            get
            {
                if (AssignmentSelectionItemModel == null) return false;
                // Compares GroupId to the literal "3"; a row without a model gives false.
                return AssignmentSelectionItemModel.GroupId == "3";
            }
            set { }
        }

        /// <summary>
        /// Builds one row per model returned for the visit, in the same order, using the
        /// parameterless constructor, so these rows carry no parent header.
        /// </summary>
        public static List<VisitReportAssignmentSelectionItemViewModel> Refresh(VisitModel activityModel)
        {
            var assignmentSelectionItemModels = VisitReportAssignmentSelectionItemModel.GetReportAssignmentSelectionItems(activityModel).ToList();
            var assignmentSelectionItems = new List<VisitReportAssignmentSelectionItemViewModel>();
            foreach (var assignmentSelectionItemModel in assignmentSelectionItemModels)
            {
                var assignmentSelectionItemViewModel = new VisitReportAssignmentSelectionItemViewModel()
                {
                    AssignmentSelectionItemModel = assignmentSelectionItemModel
                };
                assignmentSelectionItems.Add(assignmentSelectionItemViewModel);
            }
            return assignmentSelectionItems;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            // Group headers enumerate their children; rows without children enumerate an empty
            // array.
            if (VisitReportAssignmentSelectionItems != null) return VisitReportAssignmentSelectionItems.GetEnumerator();

            return new object[0].GetEnumerator();
        }
    }

    /// <summary>
    /// Owns the full row list and its grouped TopItems for one visit.
    /// </summary>
    public class VisitReportAssignmentSelectionViewModel : ListViewModel
    {
        public VisitReportAssignmentSelectionModel VisitReportAssignmentSelectionModel
        {
            get { return GetValue<VisitReportAssignmentSelectionModel>(nameof(VisitReportAssignmentSelectionModel)); }
            set { SetValue<VisitReportAssignmentSelectionModel>(nameof(VisitReportAssignmentSelectionModel), value); }
        }
        public List<VisitReportAssignmentSelectionItemViewModel> VisitReportAssignmentSelectionItems
        {
            get { return GetValue<List<VisitReportAssignmentSelectionItemViewModel>>(nameof(VisitReportAssignmentSelectionItems)); }
            set { SetValue<List<VisitReportAssignmentSelectionItemViewModel>>(nameof(VisitReportAssignmentSelectionItems), value); }
        }

        public List<VisitReportAssignmentSelectionItemViewModel> TopItems
        {
            get { return GetValue<List<VisitReportAssignmentSelectionItemViewModel>>(nameof(TopItems)); }
            set { SetValue<List<VisitReportAssignmentSelectionItemViewModel>>(nameof(TopItems), value); }
        }

        public string[] GroupIds { get; set; }


        TinyMessenger.WeakSubscription<SelectedServiceOrderSynced> _selectedServiceOrderSyncedToken;

        public VisitReportAssignmentSelectionViewModel()
        {
            // The callback refreshes for AppCore.SelectedVisit, not for the assignmentModel stored
            // by Initialize.
            _selectedServiceOrderSyncedToken = new TinyMessenger.WeakSubscription<SelectedServiceOrderSynced>(x => Refresh(AppCore.SelectedVisit));
        }

        public void Initialize(VisitModel assignment, VisitReportAssignmentHeaderViewModel parentViewModel)
        {
            // Parent has to be set before Refresh runs, because ComposeTopItems hands it to every
            // group child.
            Parent = parentViewModel;
            assignmentModel = assignment;
            Refresh(assignment);
        }

        public VisitModel assignmentModel;
        public void Refresh(VisitModel assignment = null)
        {
            // A null visit leaves every list unchanged, so a call with no argument does nothing at
            // all.
            if (assignment == null) return;

            // Get all available orders to select
            VisitReportAssignmentSelectionModel = VisitReportAssignmentSelectionModel.GetAssignmentSelectionModel(assignment);

            // Save the current list (we might update this one ).. if we pull up a new list, we will loose the current selection....
            List<VisitReportAssignmentSelectionItemViewModel> prevAssignmentSelectionItemViewModels = null;
            if (VisitReportAssignmentSelectionItems != null) prevAssignmentSelectionItemViewModels = VisitReportAssignmentSelectionItems;

            VisitReportAssignmentSelectionItems = VisitReportAssignmentSelectionItemViewModel.Refresh(assignment);

            // Compose the group items
            if (VisitReportAssignmentSelectionItems.Count > 0)
            {
                // Groups are rebuilt only when rows exist; with an empty result TopItems keeps its
                // earlier groups.
                TopItems = ComposeTopItems(VisitReportAssignmentSelectionItems, (VisitReportAssignmentHeaderViewModel)Parent);
            }

            // check if the previous selectionlist should be used to update the new list...
            if (prevAssignmentSelectionItemViewModels != null)
            {
                // Rows are matched on ServiceOrderCode, ActivityLineNumber and
                // AssignmentLineNumber together. When several previous rows match, the first one
                // wins, and new rows with no match keep their freshly loaded state.
                foreach (var selectionItem in VisitReportAssignmentSelectionItems)
                {
                    // find this item in the prev list and update the ischecked value..
                    var prevItem = prevAssignmentSelectionItemViewModels.Where(prev => prev.AssignmentSelectionItemModel.ServiceOrderCode == selectionItem.AssignmentSelectionItemModel.ServiceOrderCode &&
                                                                                prev.AssignmentSelectionItemModel.ActivityLineNumber == selectionItem.AssignmentSelectionItemModel.ActivityLineNumber &&
                                                                                prev.AssignmentSelectionItemModel.AssignmentLineNumber == selectionItem.AssignmentSelectionItemModel.AssignmentLineNumber).FirstOrDefault();

                    if (prevItem != null)
                    {
                        if (prevItem.AssignmentSelectionItemModel.IsChecked != selectionItem.AssignmentSelectionItemModel.IsChecked)
                        {
                            // Only differing states reach this point. Example: previous true and
                            // new false on a row whose status is not Completed keeps false.
                            // Previous false and new true is copied as false, whatever the status.
                            if (prevItem.AssignmentSelectionItemModel.IsChecked == true && selectionItem.IsSelectable == false)
                            {
                                // do not allow setting IsChecked to true.. Because this one is not allowed to edit/select from a list...
                            }
                            else
                            {
                                selectionItem.AssignmentSelectionItemModel.IsChecked = prevItem.AssignmentSelectionItemModel.IsChecked;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the rows into runs of consecutive equal GroupId, so the input order decides the
        /// groups. Example: GroupIds A, A, B, A give three groups with 2, 1 and 1 children, not two
        /// groups. An empty input gives an empty list.
        /// </summary>
        public static List<VisitReportAssignmentSelectionItemViewModel> ComposeTopItems(List<VisitReportAssignmentSelectionItemViewModel> assignments, VisitReportAssignmentHeaderViewModel parent)
        {
            var topItems = new List<VisitReportAssignmentSelectionItemViewModel>();


            // Lets create the model TopItems, but first reset the selection...
            VisitReportAssignmentSelectionItemViewModel topItem = null;
            string prevGroupId = null;
            foreach (var fullItem in assignments)
            {
                // The null check starts the first group even when the first GroupId is null and so
                // equals prevGroupId.
                if (topItem == null || prevGroupId != fullItem.AssignmentSelectionItemModel.GroupId)
                {
                    if (topItem != null) topItems.Add(topItem);

                    // The header reuses its first member's model for its own display properties
                    // and gets no parent, so only its children can update the submit state.
                    topItem = new VisitReportAssignmentSelectionItemViewModel()
                    {
                        AssignmentSelectionItemModel = fullItem.AssignmentSelectionItemModel,
                        VisitReportAssignmentSelectionItems = new List<VisitReportAssignmentSelectionItemViewModel>()
                    };

                    prevGroupId = fullItem.AssignmentSelectionItemModel.GroupId;
                }

                // add item to the subtoplist
                topItem.VisitReportAssignmentSelectionItems.Add(new VisitReportAssignmentSelectionItemViewModel(fullItem.AssignmentSelectionItemModel, parent));
            }

            // add last item
            if (topItem != null) topItems.Add(topItem);

            return topItems;
        }

        // token
        public override void Dispose()
        {
            // Disposes the sync subscription before the base view model's own cleanup.
            _selectedServiceOrderSyncedToken?.Dispose();

            base.Dispose();
        }
    }
}
