/*
 * Loads one profile and its environments from the preferences database, and wraps each environment
 * in a list item whose IsActive flag tells whether it is the profile's current environment.
 * Initialize stores the profile code and runs Refresh. ChangeActiveEnvironment writes the chosen
 * environment code to the database and then calls Refresh again. ProfileCode, ModelInstance and
 * Environments hold the state that these steps share. Refresh uses ProfileCode, and
 * ChangeActiveEnvironment needs the ModelInstance that Refresh loaded.
 */
using System.Collections.Generic;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Lists the environments of one profile and marks the active one.
    /// </summary>
    public class ChangeActiveEnvironmentViewModel : Common.ListViewModel
    {
        public ChangeActiveEnvironmentViewModel()
        {
        }

        /// <summary>
        /// Call this before the other methods. Until it has run, ProfileCode is unset and
        /// ChangeActiveEnvironment does nothing, because ModelInstance is still null.
        /// </summary>
        public void Initialize(string profileCode)
        {
            ProfileCode = profileCode;
            Refresh();
        }

        public void Refresh()
        {
            var profileModel = ProfileModel.GetProfile(CommonAppCore.PreferencesDataConnection, ProfileCode);
            var profileEnvironments = ProfileEnvironment.GetProfileEnvironments(CommonAppCore.PreferencesDataConnection, ProfileCode);

            // When the profile or its environments are missing, the previous ModelInstance and
            // Environments are left as they were.
            if (profileModel == null || profileEnvironments == null || profileEnvironments.Count == 0)
            {
                return;
            }

            ModelInstance = profileModel;

            // Example: for environments A and B with current code B, only B's item gets IsActive
            // true. If no environment code matches, no item is marked active.
            var environments = new List<ChangeActiveEnvironmentListItemViewModel>();

            foreach (var item in profileEnvironments)
            {
                environments.Add(
                    new ChangeActiveEnvironmentListItemViewModel()
                    {
                        IsActive = item.EnvironmentCode == profileModel.CurrentEnvironmentCode,
                        ModelInstance = item
                    });
            }

            // The whole list is replaced rather than changed in place.
            Environments = environments;
        }

        /// <summary>
        /// Returns its argument unchanged and loads nothing. The loading itself is done by Refresh.
        /// </summary>
        public JobResult BeginRefresh(JobResult jobResult)
        {
            return jobResult;
        }

        public string ProfileCode
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public ProfileModel ModelInstance
        {
            get
            {
                return GetValue<ProfileModel>();
            }
            set
            {
                SetNewValue(value);
            }
        }

        public List<ChangeActiveEnvironmentListItemViewModel> Environments
        {
            get
            {
                return GetValue<List<ChangeActiveEnvironmentListItemViewModel>>();
            }
            set
            {
                SetValue("Environments", value);
            }
        }

        public void ChangeActiveEnvironment(ChangeActiveEnvironmentListItemViewModel selectedEnvironment)
        {
            // Returns early when nothing has been loaded yet or nothing was selected.
            if (ModelInstance == null || selectedEnvironment == null)
            {
                return;
            }

            // Changes the in-memory model first, then stores it, then reloads it so that the
            // IsActive flags are rebuilt from the database.
            ModelInstance.CurrentEnvironmentCode = selectedEnvironment.ModelInstance.EnvironmentCode;

            ProfileModel.UpdateCurrentEnvironmentCode(CommonAppCore.PreferencesDataConnection, ModelInstance);

            Refresh();
        }

        /// <summary>
        /// Pairs one environment with its active flag. Refresh sets the flag when it builds the
        /// list.
        /// </summary>
        public class ChangeActiveEnvironmentListItemViewModel : Common.ListItemViewModel
        {
            public bool IsActive
            {
                get
                {
                    return GetValue<bool>();
                }
                set
                {
                    SetNewValue(value);
                }
            }

            public ProfileEnvironment ModelInstance
            {
                get
                {
                    return GetValue<ProfileEnvironment>();
                }
                set
                {
                    SetNewValue(value);
                }
            }
        }


    }
}
