/*
 * Shows all environments of one profile and reloads them when an EnvironmentAdded message arrives
 * through a weak subscription. Refresh queues a job that reads the environments from the
 * preferences data connection and wraps each one in a list item view model. The finish step then
 * replaces Environments with a new collection of those items. DeleteEnvironment queues a delete
 * job and passes its result to the caller's callback without refreshing the list. Dispose ends the
 * subscription before the base cleanup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ProfileEnvironmentsListViewModel : ListViewModel
    {
        /// <summary>
        /// Set once in the constructor and used by every load; it is separate from the bindable
        /// ProfileCode property.
        /// </summary>
        private string _profileCode;
        /// <summary>
        /// Held in a field so Dispose can end the subscription.
        /// </summary>
        private WeakSubscription<EnvironmentAdded> _environmentAddedSubscription;

        public ProfileEnvironmentsListViewModel(string profileCode)
        {
            _profileCode = profileCode;
            Initialize();

            // An added environment triggers a full reload rather than the insertion of a single
            // item.
            _environmentAddedSubscription = new WeakSubscription<EnvironmentAdded>(m => { Refresh(); });
        }

        public void Refresh()
        {
            // Each call queues a new job, so several adds in a row produce several reloads.
            CommonAppCore.JobQueue.AddJob("GetProfileEnvironments",
                (JobResult<List<ProfileEnvironmentListItemViewModel>> s) => { return BeginGetProfileEnvironments(s); },
                FinishedGetProfileEnvironments, "Profile", "ProfileEnvironment", JobQueue.GENERAL_FLAG);
        }

        private void Initialize()
        {
            Refresh();
        }

        private JobResult<List<ProfileEnvironmentListItemViewModel>> BeginGetProfileEnvironments(JobResult<List<ProfileEnvironmentListItemViewModel>> jobResult)
        {
            var modelInstance = ProfileEnvironment
                .GetProfileEnvironments(CommonAppCore.PreferencesDataConnection, _profileCode);

            jobResult.Value = new List<ProfileEnvironmentListItemViewModel>();
            
            // Each item gets a fresh model holding just the two codes. Setting ModelInstance
            // builds its menu, including the last-environment check, inside the job.
            foreach (var model in modelInstance)
            {
                ProfileEnvironmentModel viewModel = new ProfileEnvironmentModel(model.ProfileCode,model.EnvironmentCode);
                var listItemViewModel = new ProfileEnvironmentListItemViewModel
                {
                    ModelInstance = viewModel
                };
                jobResult.Value.Add(listItemViewModel);
            }
            return jobResult;
        }

        private void FinishedGetProfileEnvironments(JobResult<List<ProfileEnvironmentListItemViewModel>> jobResult)
        {
            // An empty result gives an empty collection, and replacing the collection notifies
            // bindings through the property setter rather than through item events.
            Environments = new ObservableCollection<ProfileEnvironmentListItemViewModel>(jobResult.Value);
        }

        public override void Dispose()
        {
            _environmentAddedSubscription?.Dispose();
            base.Dispose();
        }

        public string ProfileCode
        {
            get => GetValue<string>();
            set => SetNewValue(value);
        }

        public ObservableCollection<ProfileEnvironmentListItemViewModel> Environments
        {
            get => GetValue<ObservableCollection<ProfileEnvironmentListItemViewModel>>();
            set => SetValue(value);
        }

        /// <summary>
        /// The list is not reloaded here; the callback receives the DeleteResult and the caller
        /// decides what to refresh.
        /// </summary>
        public void DeleteEnvironment(string profileCode, string environmentCode, Action<DeleteResult> afterDeleteCallback)
        {
            CommonAppCore.JobQueue.AddJob("DeleteEnvironment",

                (JobResult<DeleteResult> s) => { return BeginDeleteEnvironment(s, profileCode, environmentCode); },
                (JobResult<DeleteResult> r) =>
                {
                    afterDeleteCallback?.Invoke(r.Value);
                },
                "ProfileEnvironment", JobQueue.GENERAL_FLAG);
        }
        private JobResult<DeleteResult> BeginDeleteEnvironment(JobResult<DeleteResult> jobResult, string profileCode, string environmentCode)
        {
            // Uses the profile code passed in, not the list's own profile code.
            var deleteEnvResult = ProfileEnvironmentModel.DeleteProfileEnvironment(CommonAppCore.PreferencesDataConnection, profileCode, environmentCode);
            jobResult.Value = deleteEnvResult;
            return jobResult;
        }

    }
}
