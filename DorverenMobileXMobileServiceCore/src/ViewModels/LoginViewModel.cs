/*
 * Backs the login profile picker. Refresh loads all profiles from the preferences store,
 * preselects the one marked last used or else the first, and then calls ProfileCodeChanged. That
 * method initializes the selected profile in AppCore, after which the auto-login and password
 * flags read from the now-current profile. Setting SelectedProfileCode alone does not call
 * ProfileCodeChanged, so a selection change must be followed by it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;
using Dorveren.MobileX.MobileService.Core.App;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class LoginViewModel : DetailViewModel
    {
        public LoginViewModel()
            :base()
        {
            var x = CommonAppCore.IsInDesignMode;            
        }

        public void Refresh()
        {
            Profiles = new ObservableCollection<ProfileModel>(ProfileModel.GetProfiles(CommonAppCore.PreferencesDataConnection));
            // If several profiles are marked last used, the first one in load order wins. If none
            // is marked, this yields null and the fallback below applies.
            SelectedProfileCode = Profiles.Where(x => x.IsLastUsed).FirstOrDefault()?.ProfileCode;

            if (string.IsNullOrWhiteSpace(SelectedProfileCode))
            {
                // With an empty store the code stays null. ProfileCodeChanged then skips
                // initialization and only reports both applicability flags, which are then false.
                SelectedProfileCode = Profiles.FirstOrDefault()?.ProfileCode;
            }

            ProfileCodeChanged();
        }

        public ObservableCollection<ProfileModel> Profiles
        {
            get
            {
                return GetValue<ObservableCollection<ProfileModel>>();
            }
            set
            {
                SetValue("Profiles", value);
            }
        }

        public string SelectedProfileCode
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

        public bool IsAutoLoginWithThisProfile
        {
            get
            {
                // An unset setting reads as false.
                return AppCore.ProfileEnvironmentSettings.IsAutoLoginNextTime.GetValueOrDefault();
            }
            set
            {
                AppCore.ProfileEnvironmentSettings.IsAutoLoginNextTime = value;
                RaisePropertyChanged("IsAutoLoginWithThisProfile");
            }
        }

        public bool IsAutoLoginWithThisProfileApplicable
        {
            get
            {
                return !string.IsNullOrWhiteSpace(SelectedProfileCode) && !CommonAppCore.AppSettings.ForcePasscode;
            }
        }

        public bool IsPasswordApplicable
        {
            get
            {
                // Reads CommonAppCore.Profile, which reflects the selection only after
                // InitializeProfile has run in ProfileCodeChanged.
                return !string.IsNullOrWhiteSpace(SelectedProfileCode) && CommonAppCore.Profile.IsPasswordProtected;
            }
        }

        public void ProfileCodeChanged()
        {
            if (!string.IsNullOrWhiteSpace(SelectedProfileCode))
            {
                // Initializing first ensures the re-raised auto-login flag is read from the newly
                // selected profile's environment settings.
                AppCore.Instance.InitializeProfile(SelectedProfileCode, null);
                RaisePropertyChanged("IsAutoLoginWithThisProfile");
            }

            RaisePropertyChanged("IsAutoLoginWithThisProfileApplicable");
            RaisePropertyChanged("IsPasswordApplicable");
        }
    }
}
