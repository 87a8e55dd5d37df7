using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Header of the visit report: holds the activity descriptions and drives whether selection,
    /// content and submit are enabled, based on the parent report and its selection list.
    /// </summary>
    public class VisitReportAssignmentHeaderViewModel : ListViewModel
    {
        private bool _isSelectionEnabled;
        private VisitModel _assignment;
        private VisitReportViewModel _parentViewModel;


        /// <summary>
        /// The selection view model is stored on the parent, which every later refresh reads, so it
        /// must be set before Refresh runs; children are not refreshed here because the caller
        /// supplies them.
        /// </summary>
        public void Initialize(VisitModel assignment, VisitReportViewModel parentViewModel, VisitReportAssignmentSelectionViewModel visitReportAssignmentSelectionViewModel = null)
        {
            _assignment = assignment;
            _parentViewModel = parentViewModel;
            if (visitReportAssignmentSelectionViewModel != null)
                _parentViewModel.VisitReportAssignmentSelectionViewModel = visitReportAssignmentSelectionViewModel;

            Refresh(assignment, false);
        }



        public void Refresh(VisitModel assignment = null, bool mustRefreshChilds = true)
        {
            // Refresh work is queued rather than run inline, so callers return before
            // ModelInstance and the enabled flags change.
            CommonAppCore.JobQueue.AddJob("RefreshLNVisit", (s) => BeginRefresh(s, assignment, mustRefreshChilds), "LNVisit");
        }

        public JobResult BeginRefresh(JobResult jobResult, VisitModel assignment = null, bool mustRefreshChilds = true)
        {
            // A null argument falls back to the visit given to Initialize.
            if (assignment == null) assignment = _assignment;

            ModelInstance = VisitReportAssignmentHeaderModel.GetActivityDescriptions(assignment);

            if (mustRefreshChilds)
            {
                // Rebuilding the child list keeps earlier ticks, so the submit check below sees
                // the same checked state as before the reload.
                _parentViewModel.VisitReportAssignmentSelectionViewModel.Refresh();
            }

            // if a detail is in edit mode, we should NOT enable this visit in order to prevent new items being selected
            UpdateSelectionEnabled();

            // Check if the report activity submit button can be enabled
            SetSubmitEnabled();

            return jobResult;
        }

        public VisitReportAssignmentHeaderModel ModelInstance
        {
            get { return GetValue<VisitReportAssignmentHeaderModel>(nameof(ModelInstance)); }
            set { SetValue<VisitReportAssignmentHeaderModel>(nameof(ModelInstance), value); }
        }

        public bool IsSelectionEnabled
        {
            get { return _isSelectionEnabled; }
            set
            {
                if (value != _isSelectionEnabled)
                {
                    _isSelectionEnabled = value;
                    RaisePropertyChanged(nameof(IsSelectionEnabled));
                }
            }
        }

        public bool IsContentVisible
        {
            get { return GetValue<bool>(nameof(IsContentVisible)); }
            set { SetValue<bool>(nameof(IsContentVisible), value); }
        }

        /// <summary>
        /// Only ever turns selection off; nothing here sets it back to true.
        /// </summary>
        public void UpdateSelectionEnabled()
        {
            // First we should update the visibility of the select option
            // If the parent report is finalized selection is not possible
            if (_parentViewModel.IsFinalized)
            {
                SetSelectionEnabled(false);
                return;
            }

            // Check the selection viewmodels is not in synchronize move
            if (_parentViewModel.VisitReportAssignmentSelectionViewModel.VisitReportAssignmentSelectionItems != null)
            {
                // The flag tested inside the loop is the same one already tested above, so this
                // loop cannot disable selection on its own.
                foreach (var assignment in _parentViewModel.VisitReportAssignmentSelectionViewModel.VisitReportAssignmentSelectionItems)
                {
                    if (_parentViewModel.IsFinalized)
                    {
                        SetSelectionEnabled(false);
                        return;
                    }
                }
            }
        }

        private void RefreshDerivedBindings()
        {
        }

        /// <summary>
        /// Turning selection off also hides the content, while turning it on leaves the content
        /// untouched.
        /// </summary>
        public void SetSelectionEnabled(bool selectionEnabled)
        {
            IsSelectionEnabled = selectionEnabled;
            RaisePropertyChanged("IsSelectionEnabled");

            // if the list is still in select mode, disable the content part also...

            if (IsSelectionEnabled == false) SetContentEnabled(false);
        }

        public void SetContentEnabled(bool contentVisible)
        {
            // check if we should update the viewmodel...
            if (IsContentVisible == false && contentVisible == true)
            {
                // Going from hidden to visible queues a full refresh that includes the children,
                // so the shown list is current.
                Refresh(null, true);
            }

            IsContentVisible = contentVisible;
            RaisePropertyChanged("IsContentVisible");
        }

        public bool IsSubmitEnabled { get; set; }

        /// <summary>
        /// Submit is enabled only when at least one selection item is ticked; an empty or null list
        /// leaves it disabled.
        /// </summary>
        public void SetSubmitEnabled()
        {
            // First check if this report can be marked as completed:
            // We need at least 1 activity to mark completed
            IsSubmitEnabled = false;
            if (_parentViewModel.VisitReportAssignmentSelectionViewModel.VisitReportAssignmentSelectionItems != null)
            {
                foreach (var assignment in _parentViewModel.VisitReportAssignmentSelectionViewModel.VisitReportAssignmentSelectionItems)
                {
                    if (assignment.IsActualVisitChecked)
                    {
                        IsSubmitEnabled = true;
                        break;
                    }
                }
            }
            RaisePropertyChanged("IsSubmitEnabled");
        }

        public bool IsCancelEnabled { get; set; }
    }
}
