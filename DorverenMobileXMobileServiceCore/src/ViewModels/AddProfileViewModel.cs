/*
 * Holds a new profile while it is being created. The constructor seeds a blank ProfileModel with
 * an optional code, and forces password protection when the app settings demand a passcode. Insert
 * writes the model to the preferences store and publishes ProfileAdded only on success. The caller
 * learns the outcome only through the optional callback.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class AddProfileViewModel : DetailViewModel
    {
        private AddProfileViewModel()
            : base()
        {
            ModelInstance = new ProfileModel();
        }

        /// <summary>
        /// A blank or whitespace code leaves the blank model's code untouched. Under ForcePasscode,
        /// protection is mandatory, which is also why IsPasswordProtectedVisible hides the toggle.
        /// </summary>
        public AddProfileViewModel(string profileCode)
            :this()
        {
            if (!string.IsNullOrWhiteSpace(profileCode))
            {
                ModelInstance.ProfileCode = profileCode;
            }

            if (CommonAppCore.AppSettings.ForcePasscode)
            {
                ModelInstance.IsPasswordProtected = true;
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
                SetValue("ModelInstance", value);
            }
        }

        /// <summary>
        /// True only while the preferences store holds no profile at all. It is re-queried on every
        /// read.
        /// </summary>
        public bool IsProfileSetupMessageApplicable
        {
            get
            {
                return !ProfileModel.AnyProfileExists(CommonAppCore.PreferencesDataConnection);
            }
        }

        public bool IsPasswordProtectedVisible => !CommonAppCore.AppSettings.ForcePasscode;

        public void Insert(System.Action<WriteResult> callBack = null)
        {
            WriteResult insertResult = ProfileModel.Insert(CommonAppCore.PreferencesDataConnection, ModelInstance);
            // The profiles list reloads on ProfileAdded.
            if (insertResult.IsSuccessful) CommonAppCore.EventBus.Publish(new ProfileAdded(this, null));
            // The callback also runs on failure, so callers must check IsSuccessful themselves.
            callBack?.Invoke(insertResult);
        }
    }
}
