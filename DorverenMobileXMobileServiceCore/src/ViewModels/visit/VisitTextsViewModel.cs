/*
 * Builds the text views for a visit, covering either the whole service order or a single activity.
 * Initialize stores the keys and the two flags, then queues BeginRefresh on the job queue under
 * the service order, activity, assignment and visit assignment tags. BeginRefresh creates a
 * wrapper view model for the order texts and one for each activity's texts. The embed flag hides
 * descriptions in embedded use. The two wrapper classes expose each text together with a flag that
 * is true only when that text is non-empty.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
using System.Collections.Generic;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels.visit
{
    public class VisitTextsViewModel : ViewModel
    {
        private string _serviceOrderCode;
        private int _activityLineNumber;
        private int _assignmentLineNumber;
        private bool _wholeVisit;
        private bool _embed;

        public VisitTextsViewModel()
        {
        }

        public void Initialize(string serviceOrderCode, int activityLineNumber, int assignmentLineNumber, bool wholeVisit, bool embed)
        {
            _serviceOrderCode = serviceOrderCode;
            _activityLineNumber = activityLineNumber;
            _assignmentLineNumber = assignmentLineNumber;
            _wholeVisit = wholeVisit;
            _embed = embed;
            Refresh();
        }

        public override void Dispose()
        {
        }


        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshVisitTexts", s => BeginRefresh(s), r =>
            {
                RefreshDerivedProperties();
            }, "ServiceOrder", "Activity", "Assignment", "VisitAssignment");
        }

        public JobResult BeginRefresh(JobResult jobResult)
        {
            // A new empty VisitTextsModel replaces the previous one on every refresh.
            ModelInstance = new VisitTextsModel();

            // The list is filled locally and assigned once at the end, so the property setter
            // receives the complete list in a single assignment.
            List<ActivityTextsViewModel> activityTextsViews = new List<ActivityTextsViewModel>();
            if (_wholeVisit)
            {
                // In whole-visit mode, activities are loaded only when the order texts model is
                // found. If it is not found, the activity list stays empty.
                var serviceTextsModel = ServiceOrderTextsModel.GetServiceOrderTextsModel(CommonAppCore.DataConnection, _serviceOrderCode);
                if (serviceTextsModel != null)
                {
                    ServiceOrderTextsViewModel = new ServiceOrderTextsViewModel(serviceTextsModel, !_embed); //when show embedded, don't show description
                    foreach (var activityModel in ActivityTextsModel.GetActivityTextsModels(CommonAppCore.DataConnection, _serviceOrderCode, _activityLineNumber, _assignmentLineNumber))
                    {
                        // In whole-visit mode the activity descriptions are always shown. This
                        // lets the user tell the order's activities apart even when embedded.
                        activityTextsViews.Add(new ActivityTextsViewModel(activityModel, true));
                    }
                }
            }
            else
            {
                // In single mode, the activity models come from GetActivityTextsModel and are
                // passed the same line numbers as the whole-visit query.
                foreach (var activityModel in ActivityTextsModel.GetActivityTextsModel(CommonAppCore.DataConnection, _serviceOrderCode, _activityLineNumber, _assignmentLineNumber))
                {
                    activityTextsViews.Add(new ActivityTextsViewModel(activityModel, !_embed)); //when show embedded, don't show description
                }
            }
            ActivityTextsViewModels = activityTextsViews;

            return jobResult;
        }

        public VisitTextsModel ModelInstance
        {
            get { return GetValue<VisitTextsModel>(); }
            set { SetValue(value); }
        }

        public ServiceOrderTextsViewModel ServiceOrderTextsViewModel
        {
            get { return GetValue<ServiceOrderTextsViewModel>(); }
            set { SetValue(value); }
        }

        public List<ActivityTextsViewModel> ActivityTextsViewModels
        {
            get { return GetValue<List<ActivityTextsViewModel>>(); }
            set { SetValue(value); }
        }

        private void RefreshDerivedProperties()
        {
        }
    }

    public class ServiceOrderTextsViewModel : ViewModel
    {
        private bool _showDescription;

        public ServiceOrderTextsViewModel(ServiceOrderTextsModel model, bool showDescription = true)
        {
            ModelInstance = model;
            _showDescription = showDescription;
        }
        public override void Dispose()
        {
        }

        public ServiceOrderTextsModel ModelInstance
        {
            get { return GetValue<ServiceOrderTextsModel>(); }
            set { SetValue(value); }
        }

        public string ServiceOrderDescription
        {
            // Returns the service order code as the description text.
            get { return ModelInstance.ServiceOrderCode; }
        }

        public bool IsServiceOrderDescriptionVisible
        {
            get { return _showDescription; }
        }

        public bool IsOrderTextVisible
        {
            // False when no model is set or the order text is null or empty.
            get { return ModelInstance != null && !String.IsNullOrEmpty(ModelInstance.OrderText); }
        }
    }

    public class ActivityTextsViewModel : ViewModel
    {
        private bool _showDescription;

        public ActivityTextsViewModel(ActivityTextsModel model, bool showDescription = true)
        {
            ModelInstance = model;
            _showDescription = showDescription;
        }
        public override void Dispose()
        {
        }

        public ActivityTextsModel ModelInstance
        {
            get { return GetValue<ActivityTextsModel>(); }
            set { SetValue(value); }
        }

        public string ActivityDescription
        {
            get { return String.Format("{0}-{1} {2}", ModelInstance.ServiceOrderCode, ModelInstance.ActivityLineNumber, ModelInstance.ActivityDescription); }
        }

        public bool IsActivityDescriptionVisible
        {
            get { return _showDescription; }
        }

        public bool IsActivityTextVisible
        {
            // Each text flag is false when there is no model or the text is null or empty. This
            // way, the view can hide empty sections one by one.
            get { return ModelInstance != null && !String.IsNullOrEmpty(ModelInstance.ActivityText); }
        }

        public bool IsAssignmentTextVisible
        {
            get { return ModelInstance != null && !String.IsNullOrEmpty(ModelInstance.AssignmentText); }
        }

        public bool IsProblemTextVisible
        {
            get { return ModelInstance != null && !String.IsNullOrEmpty(ModelInstance.ProblemText); }
        }

        public bool IsSolutionTextVisible
        {
            get { return ModelInstance != null && !String.IsNullOrEmpty(ModelInstance.SolutionText); }
        }

    }
}
