using System.Text;
using System.Threading.Tasks;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Models;
using TinyIoC;

namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Runs the sign-in checks for one profile against its current environment, in a fixed order
    /// that decides which failure message the user sees.
    /// </summary>
    public class Login
    {
        private LnWebConnection<InitializeDataParameters> _lnWebConnection;
        private LnWebConnectionSettings _lnWebConnectionSettings;
        private ProfileModel _profile;
        private ProfileEnvironment _profileEnvironment;
        private IDataConnection _dataConnection;
        private bool _reLoginForOtherEnvironment;

        public Login(IDataConnection dataConnection, ProfileModel profile, LnWebConnection<InitializeDataParameters> lnWebConnection, LnWebConnectionSettings lnWebConnectionSettings, bool reLoginForOtherEnvironment)
        {
            _dataConnection = dataConnection;
            _profile = profile;
            _lnWebConnection = lnWebConnection;
            _lnWebConnectionSettings = lnWebConnectionSettings;
            // The environment is looked up once here, so a change of CurrentEnvironmentCode after
            // construction is not seen by LoginAsync.
            _profileEnvironment = ProfileEnvironment.GetProfileEnvironment(dataConnection, profile.ProfileCode, profile.CurrentEnvironmentCode);
            _reLoginForOtherEnvironment = reLoginForOtherEnvironment;
        }

        /// <summary>
        /// Create a session with IDP and UserService using
        /// provided login parameters.
        /// It there are any issues, they are returned in LoginResult.Message.
        /// </summary>
        /// <returns></returns>
        public async Task<LoginResult> LoginAsync()
        {
			// Starts as success so that an already-connected environment with valid settings and
			// password falls through to a successful result without contacting the server.
			LoginResult loginResult = new LoginResult(true, null);

			// This check does not stop the method; a later password or settings failure overwrites
			// its result, and while it stands the first-time connect is skipped.
			if (!HasRequiredProtection())
			{
				// Profile is not password protected, and the force password parameter has been set
				loginResult = new LoginResult(false, CommonAppCore.LabelDictionary["ProfilePasswordRequiredByAdministrator"].LabelText, true, false);
			}

			// The password check runs before the settings check, so an incorrect password is
			// reported even when connection settings are also missing.
			if (!HasCorrectProfilePassword())
			{
				// Profile password (if password is required) and it has not been entered correctly
				loginResult = new LoginResult(false, CommonAppCore.LabelDictionary["IncorrectProfilePassword"].LabelText, false, true, string.IsNullOrWhiteSpace(_profile.EnteredPassword));
			}
			else if (!_lnWebConnectionSettings.HasAllSettingsToConnect())
			{
				// All the LNSettings (i.e. User, Password, Domain, etc) are not filled in
				loginResult = new LoginResult(false, ComposeMissingFieldsMessage());
			}
			else if (loginResult.IsSuccess && !_profileEnvironment.ConnectedAtLeastOnce)
			{
				// Login first time. This will create the required data, connect to LN and sync up the todo list.
				RemoveCookiesWhenNeeded();

				// Only the first connection to an environment contacts the server here; later
				// sign-ins succeed without a connection attempt in this method.
				loginResult = await ConnectToLnAsync();

				// Set after the call regardless of whether the connection succeeded.
				loginResult.IsFirstTimeConnectingProfileEnvironment = true;
			}
			else
			{
				RemoveCookiesWhenNeeded();
			}

			// Successfully logged in!
			if (loginResult.IsSuccess)
			{
				// Only the sign-in flag is raised here; a failed result leaves the existing flag
				// untouched rather than clearing it.
				CommonAppCore.CommonProfileEnvironmentSettings.IsUserSignedIn = true;
			}

			return loginResult;
        }

		/// <summary>
		/// Cookies are cleared only for ION API authentication, on both first and repeat sign-ins,
		/// so stale cookies from an expired session are not reused.
		/// </summary>
		private void RemoveCookiesWhenNeeded()
		{
			// Remove all cookies when we are logging in for the first time 
			// Cache needs to be removed. If the user logged out and cookie expires 
			// then this may try to apply old cookies.
			if (_lnWebConnectionSettings.IsAuthenticationViaIonApi)
			{
				TinyIoCContainer.Current.Resolve<ICommonPlatform>().RemoveAllCookies();
			}
		}

		private async Task<LoginResult> ConnectToLnAsync()
		{
			Logger.Activity("Start connecting.");
			LoginResult loginResult;

			var result = await _lnWebConnection.ConnectToLnAsync(true, "login");

			if (result.IsSuccess)
			{
				loginResult = new LoginResult(result.IsSuccess);
			}
			else
			{
				// The inner message is appended on a new line so support details stay with the
				// readable error.
				loginResult = new LoginResult(false, MessageResult.GetMessageAndInnerMessage(result.Message));
			}

			return loginResult;
		}

		/// <summary>
		/// Produces a header line followed by one missing setting per line; with no missing
		/// settings only the header remains.
		/// </summary>
		private string ComposeMissingFieldsMessage()
		{
			var missingFields = _lnWebConnectionSettings.GetMissingSettings();

			StringBuilder sb = new StringBuilder();

			sb.Append(CommonAppCore.LabelDictionary["EnterFollowingFieldsCorrectly"].LabelText).AppendLine();

			foreach (var field in missingFields)
			{
				sb.Append(field).AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>
		/// Fails only when the app forces a passcode and the profile has none.
		/// </summary>
		private bool HasRequiredProtection()
		{
			if (CommonAppCore.AppSettings.ForcePasscode && !_profile.IsPasswordProtected)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Automatic login and re-login for another environment skip verification because the
		/// password was not entered on this path.
		/// </summary>
		private bool HasCorrectProfilePassword()
		{
			bool correctPassword = false;

			// If user is logging into the same profile in a different manner (i.e. from the selection of a profile environment)
			// The user has already verified the password when selecting the new environment, so the dialog does not prompt
			// from the enter password page.
			// Alternatively, if logging in without a password. Return true if there is no password
			// verification required (i.e. returning true when the password boolean is not set in Profile.cs)
			if (_lnWebConnectionSettings.IsLoginAutomatically() || _reLoginForOtherEnvironment)
			{
				correctPassword = true;
			}
			else
			{
				// Return true if password verification required and the verify works
				if (ProfileModel.IsProfilePasswordCorrect(_dataConnection, _profile))
				{
					correctPassword = true;
				}
			}

			return correctPassword;
		}

		/// <summary>
		/// A failure sets IsSuccess false plus at most one of the profile flags, letting the UI
		/// choose which dialog to show.
		/// </summary>
		public class LoginResult
		{
			public LoginResult(bool isSuccess, string message = null, bool isProfileLoginSuccess = true, bool hasProfileRequiredProtection = true, bool correctProfilePassword = true)
			{
                IsSuccess = isSuccess;
                Message = message;
                IsProfileLoginSuccess = isProfileLoginSuccess;
                HasProfileRequiredProtection = hasProfileRequiredProtection;
                CorrectProfilePassword = correctProfilePassword;
            }

			public bool IsSuccess { get; set; }

			public string Message { get; set; }

			// Set to false is the profile password has not been entered correctly
			public bool IsProfileLoginSuccess { get; set; }

			// Set to false if the application (force password) requires a password, but the profile does not have one
			public bool HasProfileRequiredProtection { get; set; }

			// This parameter is set when the user is logging into a new profile/environment and the initialization steps include data sync
			public bool IsFirstTimeConnectingProfileEnvironment { get; set; }

			// If no profile password is required or the password has been entered correctly, then this will be true
			public bool CorrectProfilePassword { get; set; }
		}
	}
}
