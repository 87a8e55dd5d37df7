/*
 * Loads every stored profile into a bindable collection and deletes profiles, doing the database
 * work in queued jobs. Construction queues the first load, and each ProfileAdded message queues
 * another. The load job reads ProfileModel rows on its worker side and wraps each one in a
 * ProfileListItemViewModel. Its completion step then replaces Profiles with that list. Deletion is
 * a separate queued job whose result goes to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using TinyMessenger;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
	/*! \brief ProfilesListViewModel is the ViewModel that is used to show the all profiles on the main view.
	 * ProfilesListViewModel has the responsibilities of:
	 * 1. Populating up the main view with all known profiles
	 * 2. Deleting a profile
	 * 
	 * \ingroup ViewModel
	 */
	public class ProfilesListViewModel : ListViewModel
	{
		/// <summary>
		/// Kept so Dispose can release the ProfileAdded handler; each such message reruns Refresh
		/// and reloads the whole list.
		/// </summary>
		private WeakSubscription<ProfileAdded> _profileAddedSubscription;

		public ProfilesListViewModel()
		{
			// The first load is queued before the subscription below exists, so ProfileAdded
			// messages can only trigger reloads after that point.
			Initialize();
			_profileAddedSubscription = new WeakSubscription<ProfileAdded>(m =>
            {
                Refresh();
            });
		}
       
        public void Refresh()
		{
            // Queued under the "Profile" tag plus the general flag, the same "Profile" tag
            // DeleteProfile uses; BeginGetProfiles builds the list and FinishedGetProfiles
            // publishes it.
            CommonAppCore.JobQueue.AddJob<List<ProfileListItemViewModel>>("GetProfiles", s => BeginGetProfiles(s), FinishedGetProfiles, new[] { "Profile", JobQueue.GENERAL_FLAG }) ;
		}

        #region Private Methods

		private void Initialize()
		{
            Refresh();
		}

        /// <summary>
        /// Background thread where DML operations are performed
        /// </summary>
        /// <param name="jobResult"></param>
        /// <returns></returns>
        private JobResult<List<ProfileListItemViewModel>> BeginGetProfiles(JobResult<List<ProfileListItemViewModel>>  jobResult)
        {
            // Each ProfileModel becomes one list item, in the order GetProfiles returns them; with
            // no profiles the value is an empty list, not null.
            List<ProfileModel> profilesData = ProfileModel.GetProfiles(CommonAppCore.PreferencesDataConnection);
            jobResult.Value = new List<ProfileListItemViewModel>();

            foreach (ProfileModel model in profilesData)
            {
                ProfileListItemViewModel profileListItemViewModel = new ProfileListItemViewModel { ModelInstance = model };
                jobResult.Value.Add(profileListItemViewModel);
            }

            return jobResult;
        }

        /// <summary>
        /// UI Thread where model is used
        /// </summary>
        /// <param name="jobResult"></param>
        private void FinishedGetProfiles(JobResult<List<ProfileListItemViewModel>> jobResult)
        {
                // A new collection replaces the old one instead of being edited in place, so every
                // reload fully resets the list; an empty result gives an empty collection.
                this.Profiles = new ObservableCollection<ProfileListItemViewModel>(jobResult.Value);

        }

        #endregion
 
        public override void Dispose()
		{
			_profileAddedSubscription?.Dispose();
			base.Dispose();
		}

		#region Properties

		public ObservableCollection<ProfileListItemViewModel> Profiles 
		{ 
			get { return GetValue<ObservableCollection<ProfileListItemViewModel>>("Profiles"); }
			set { SetValue<ObservableCollection<ProfileListItemViewModel>>("Profiles", value); }
		}

		#endregion

        #region Methods

        public void DeleteProfile(string profileCode,  Action<DeleteResult> afterDeleteCallback)
        {
            // The tags cover the profile, environment and credential tables alongside the general
            // flag.
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteProfile", 
                                          s => BeginDeleteProfile(s, profileCode),
                                          r =>
                                          {
                                              // Only the caller's callback runs here; Profiles is
                                              // not reloaded, so a caller that wants the deleted
                                              // profile gone from the list calls Refresh itself.
                                              afterDeleteCallback?.Invoke(r.Value);
                                          },
                                          new[]
                                          {
                                              "Profile",
                                              "ProfileEnvironment", 
                                              "ProfileEnvironmentCredential",
                                              JobQueue.GENERAL_FLAG
                                          });

        }


        private JobResult<DeleteResult> BeginDeleteProfile(JobResult<DeleteResult> jobResult, string profileCode)
        {
            // The profile's environment data is removed through the preferences connection by
            // profile code, and the returned DeleteResult becomes the job value.
            DeleteResult returnValue = ProfileModel.DeleteProfileEvironmentsData(CommonAppCore.PreferencesDataConnection, profileCode);
            jobResult.Value = returnValue;
            return jobResult;
        }

        #endregion
    }
}
