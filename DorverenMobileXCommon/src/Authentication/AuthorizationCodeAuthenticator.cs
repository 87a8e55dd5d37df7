/*
 * Signs in through the OAuth2 handler, either silently from a stored refresh token or
 * interactively through a login web view using the authorization code flow. The public async entry
 * runs the blocking work on a worker thread. That thread waits on a task completion source, which
 * the web view completes through LoginDone. Refresh token changes raised by the handler are
 * written back to both the field and the profile environment settings, so a later run can resume
 * without a login.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Dorveren.LN.WebClient;
using Dorveren.MobileX.Common.Lib;
using static Dorveren.LN.WebClient.OAuth2Handler;

namespace Dorveren.MobileX.Common.Authentication
{
    public class AuthorizationCodeAuthenticator : IAuthenticator
    {
        private OAuth2Handler _oauth2Handler;
        private string _lastRefreshToken;
        /// <summary>
        /// Recreated for each interactive login; LoginDone completes it and the waiting thread
        /// reads its result.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        /// <summary>
        /// Set by LoginDone before the task completes, so the waiting thread can append it to the
        /// error message; cleared after use.
        /// </summary>
        private string _loginDoneFailedMessage;

        public AuthorizationCodeAuthenticator(OAuth2Handler oauth2Handler)
        {
            _oauth2Handler = oauth2Handler;
            _oauth2Handler.RefreshTokenChanged += new OAuth2Handler.TokenUpdate(SetNewRefreshToken);
            _lastRefreshToken = CommonAppCore.CommonProfileEnvironmentSettings.RefreshToken;
        }

        public async Task<AuthenticationResult> HandleAuthenticationAsync()
        {
            // Runs on the thread pool because DoHandleAuthentication blocks until the web view
            // reports back.
            return await Task.Run(delegate () { return DoHandleAuthentication(); });
        }

        private AuthenticationResult DoHandleAuthentication()
        {
            AuthenticationResult result = new AuthenticationResult(true);

            if (String.IsNullOrWhiteSpace(_lastRefreshToken))
            {
                Uri url = _oauth2Handler.CreateCodeFlowUrl();
                _taskCompletionSource = new TaskCompletionSource<bool>();
                Task<bool> taskCompletionSource = _taskCompletionSource.Task;

                AuthorizationCodeLoginWebViewCallback.LoginWebViewCallback(url, _oauth2Handler.RedirectUri, LoginDone);

                // Blocks here until LoginDone sets the result. When the web view returns an error
                // or access-denied response, the extra message is null, so the error shows only
                // the label text and a newline.
                if (!taskCompletionSource.Result)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = CommonAppCore.LabelDictionary["AuthenticateAndProvideConsent"].MessageText + "\n" + _loginDoneFailedMessage;
                    _loginDoneFailedMessage = null;
                }
            }
            else
            {
                try
                {
                    _oauth2Handler.DoResumeAccess(_lastRefreshToken);
                }
                catch (System.Security.SecurityException exception)
                {
                    MessageResult messageResult = MessageResult.GetMessageResult(exception, false);
                    String message = messageResult.Message + " " + messageResult.InnerMessage;
                    Logger.Info(message);

                    // Emptying the token also empties the stored setting, so the recursive call
                    // takes the interactive branch and the recursion stops after one level.
                    SetNewRefreshToken("");
                    result = DoHandleAuthentication();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    throw;
                }
            }

            return result;
        }

        public const string RESPONSE_URI_ERROR = "https://www.vendor.example/error";
        public const string RESPONSE_ACCESS_DENIED = "error=access_denied";

        private void LoginDone(Uri responseUri)
        {
            try
            {
                // Any response that is neither the error address nor carries the access-denied
                // parameter is treated as carrying an authorization code.
                if (!responseUri.AbsoluteUri.StartsWith(RESPONSE_URI_ERROR) && !responseUri.AbsoluteUri.Contains(RESPONSE_ACCESS_DENIED))
                {
                    _oauth2Handler.DoAuthorizationCodeGrant(responseUri);

                    // Continue on our way
                    _taskCompletionSource.SetResult(true);
                }
                else
                {
                    _taskCompletionSource.TrySetResult(false);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);

                // report error
                StringBuilder messageBuilder = new StringBuilder(CommonAppCore.LabelDictionary["AuthenticationFailed"].MessageText);
                MessageResult messageResult = MessageResult.GetMessageResult(exception, false);
                messageBuilder.AppendLine().Append(messageResult.Message).AppendLine().Append(messageResult.InnerMessage);

                Logger.Error($"{messageBuilder}");

                // Stored before completing the task so the waiting thread sees it once Result
                // unblocks.
                _loginDoneFailedMessage = messageBuilder.ToString();

                _taskCompletionSource.TrySetResult(false);
            }
        }

        private void SetNewRefreshToken(string token)
        {
            _lastRefreshToken = token;
            CommonAppCore.CommonProfileEnvironmentSettings.RefreshToken = _lastRefreshToken;
        }
    }
}
