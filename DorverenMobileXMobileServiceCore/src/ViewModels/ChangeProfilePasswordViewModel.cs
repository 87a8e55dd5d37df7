/*
 * Loads an existing profile by code from the preferences store and writes a changed password back
 * through UpdatePassword. It records whether the profile was protected before any edit, and that
 * flag decides whether the old-password entry applies. When the app forces a passcode, the loaded
 * model is marked protected regardless.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ChangeProfilePasswordViewModel : DetailViewModel
    {
        /// <summary>
        /// Field initializers run before any constructor body, so this connection is already set
        /// when the public constructor calls GetProfile.
        /// </summary>
        private IDataConnection _dataConnection = CommonAppCore.PreferencesDataConnection;

        private ChangeProfilePasswordViewModel()
            : base()
        {
            ModelInstance = new ProfileModel();
        }

        /// <summary>
        /// Does not chain to the private constructor, so no blank model is created first; the model
        /// comes straight from GetProfile.
        /// </summary>
        public ChangeProfilePasswordViewModel(string profileCode)
        {
            ModelInstance = ProfileModel.GetProfile(_dataConnection, profileCode);

            // Captured before the ForcePasscode override below. A profile that had no password is
            // therefore never asked for an old one, even though it becomes protected.
            _isOldProfilePasswordProtected = ModelInstance.IsPasswordProtected;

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

        public bool IsOldProfilePasswordApplicable
        {
            get
            {
                return _isOldProfilePasswordProtected;
            }
        }

        public bool IsPasswordProtectedVisible => !CommonAppCore.AppSettings.ForcePasscode;

        private bool _isOldProfilePasswordProtected = false;

        public void Update(System.Action<WriteResult> callBack = null)
        {
            WriteResult insertResult = ProfileModel.UpdatePassword(_dataConnection, ModelInstance);
            // The callback receives the result whether or not the update succeeded.
            callBack?.Invoke(insertResult);
        }
    }
}
