using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using System;
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// View model for the signed-in engineer's screen; it loads the photo, department and service
    /// car of the employee set as the service engineer in the company preferences.
    /// </summary>
    public class EmployeeInformationViewModel : DetailViewModel
    {
        private bool _isInitialized;

        public EmployeeInformationViewModel()
            : base()
        {
        }

        /// <summary>
        /// Initializes _this_ view model instance and the _jobqueue_ for refreshing the display as soon as the
        /// view model/_view_ was navigated to.
        /// This needs to be called as last action after _all_ params are set to make sure that the _view_ waiting
        /// for this _view_model_'s Initialized event is called at the right time.
        /// </summary>
        public void Initialize()
        {
            // Only the first call triggers a refresh, so repeated calls do not queue duplicate
            // jobs; use Refresh to reload later.
            if (!_isInitialized)
            {
                Refresh();
            }
            // The flag is set after Refresh returns, which only queues the job; the data is not
            // yet loaded at this point.
            _isInitialized = true;
        }

        /// <summary>
        /// Refreshes the _view_model_ instance using the current state. 
        /// Enqueues a _job_ into the _job_queue_ with the name _EmployeeInformationViewModel_ and allowed
        /// _namespaces_ _Employee_, _Department_ and _ServiceCar_. This _job_ then will run _uses_read_ 
        /// from the currently running thread.
        /// </summary>
        public void Refresh()
        {
            // The namespaces passed here are the only data areas the job may read, so adding a
            // property that reads another entity requires adding its namespace to this list.
            CommonAppCore.JobQueue.AddJob(
                "EmployeeInformationViewModel",
                new Func<JobResult, JobResult>((s) => 
                {
                    return BeginRefresh(s);
                }),
                new string[] { "Employee", "Department", "ServiceCar" });
        }
        /// <summary>
        /// Uses read _job_ method to read the actual state from LN.
        /// </summary>
        /// <param name="jobResult"></param>
        /// <returns>_jobResult_ from the _model_ method.</returns>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            // Runs on the job queue, not the caller's thread; the engineer id is read when the job
            // runs, so a change to the preferences before then is picked up.
            ModelInstance = EmployeeInformationModel.GetEmployeeInformation(AppCore.CompanyPreferences.ServiceEngineerId);
            // The derived properties have no backing values and are computed from ModelInstance,
            // so the view is only told to re-read them after the new model is set.
            RefreshDerivedProperties();
            return jobResult;
        }
        /// <summary>
        /// Dispose method to be called if the _view_model_ is no longer used.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
        /// <summary>
        /// get / set _model_instance_.
        /// </summary>
        public EmployeeInformationModel ModelInstance { get { return GetValue<EmployeeInformationModel>("ModelInstance"); } set { SetValue<EmployeeInformationModel>("ModelInstance", value); } }

        private void RefreshDerivedProperties()
        {
            RaisePropertyChanged("EmployeeImage");
            RaisePropertyChanged("DepartmentDisplayCodeDescription");
            RaisePropertyChanged("ServiceCarDisplayCodeDescription");
        }

        /// <summary>
        /// This property holds the employee image image
        /// </summary>
        public ImageDefinition EmployeeImage
        {
            get
            {
                // Before the first job completes there is no model, and the view gets no image at
                // all.
                if (ModelInstance == null)
                {
                    return null;
                }
                else
                {
                    // A model without an image id yields an empty definition rather than null, so
                    // the view can tell "no photo" apart from "not loaded".
                    ImageDefinition imageDefinition = new ImageDefinition();
                    if (!String.IsNullOrWhiteSpace(ModelInstance.ImageStandardUUId))
                    {
                        imageDefinition = new ImageDefinition("Employee", new string[] {ModelInstance.ImageStandardUUId});
                    }

                    return imageDefinition;
                }
            }
        }

        /// <summary>
        /// This property holds the service department of the employee 
        /// </summary>
        public string DepartmentDisplayCodeDescription
        {
            get
            {
                // Returns an empty string rather than null, so bound labels show blank text before
                // loading.
                if (ModelInstance == null)
                {
                    return "";
                }
                return Model.ComposeReadableIdentifier(
                    typeof(Department).Name,
                    ModelInstance.DepartmentCode,
                    ModelInstance.DepartmentDescription);

            }
            // The setter is empty and assignments are ignored; the value is always derived from
            // ModelInstance.
            set
            {
            }
        } 
        
        /// <summary>
        /// This property holds the service car of the employee 
        /// </summary>
        public string ServiceCarDisplayCodeDescription
        {
            get
            {
                if (ModelInstance == null)
                {
                    return "";
                }

                return Model.ComposeReadableIdentifier(
                    typeof(ServiceCar).Name,
                    ModelInstance.ServiceCarCode,
                    ModelInstance.ServiceCarDescription);
            }
            set
            {
            }
        }       

    }
}
