/*
 * Obtains and maintains OAuth2 bearer tokens for an LNWebClient, configured from an ionapi-style
 * JSON object. The password, authorization-code and refresh-token grants all end in
 * HandleTokenResponse, which copies the access token to the client, remembers the latest refresh
 * token and arms a one-shot timer to refresh at half the token lifetime. Each timed refresh goes
 * through HandleTokenResponse again, so refreshes keep chaining while responses carry a positive
 * lifetime. The code flow needs CreateCodeFlowUrl before DoAuthorizationCodeGrant on the same
 * instance, because the expected state lives in a field. Disposal cancels the timer and revokes
 * the access token, and the refresh token unless it is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.LN.WebClient.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.IdentityModel.Client;
using System.Threading;
using System.Net.Http;

//<summary>
// This class holds the information from an OAuth2 JSON import ("ionapi" file).
// Also is is holding the functions dealing with the three supported OAuth2 flows: "authorization_code", "password" and "refresh_token".
//<summary>

namespace Dorveren.LN.WebClient
{
    public class OAuth2Handler : IDisposable
    {

        /// <summary>
        /// Shared by all instances; errors in timer callbacks are only reported here, since nothing
        /// else observes them.
        /// </summary>
        private static ILogger Logger = LogManagerFactory.LogManager.GetLogger<OAuth2Handler>();

        public string OAuthServer { get; set; }
        public String OAuthScope { get; set; }
        private string m_tenant;
        public string Tenant { 
            get 
            { 
                return m_tenant; 
            } 

            set 
            { 
                m_tenant = value;
                // Keeps the wrapped client's tenant in step with this handler; this relies on the
                // constructor having stored m_lnWebClient.
                m_lnWebClient.Tenant = value;
            } 
        }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ServiceUser { get; set; }
        public string ServiceKey { get; set; }
        public Uri RedirectUri { get; set; }

        private LNWebClient m_lnWebClient;
        /// <summary>
        /// Most recent token response from any grant; RevokeTokens reads its access token and error
        /// flag.
        /// </summary>
        private TokenResponse m_tokenResponse;
        /// <summary>
        /// Survives responses that carry no refresh token, so the timer can keep refreshing with
        /// the last one issued.
        /// </summary>
        private string m_lastRefreshToken;
        /// <summary>
        /// Delay of the currently armed timer in milliseconds, used as the base for halving the
        /// retry delay after a failed refresh.
        /// </summary>
        private int m_lastDueTime;
        private Timer m_timer;
        /// <summary>
        /// State value sent in the code flow URL and compared with the state returned to
        /// DoAuthorizationCodeGrant.
        /// </summary>
        private string m_state;

        public delegate void TokenUpdate(string tokenValue);
        /// <summary>
        /// Raised with the new refresh token so callers can persist it, and with null after the
        /// refresh token is revoked.
        /// </summary>
        public event TokenUpdate RefreshTokenChanged;

        public string TokenEndpointSuffix { get; set; }
        public string RevocationEndpointSuffix { get; set; }
        public string AuthorizationEndpointSuffix { get; set; }

        public OAuth2Handler(LNWebClient lnWebClient)
        {
            // set default OAuth2 authentication type
            m_lnWebClient = lnWebClient;
            // Constructing a handler switches the client to OAuth2 authentication right away.
            m_lnWebClient.Authentication = AuthenticationType.OAUTH2;

            // setting default values
            TokenEndpointSuffix = "token.oauth2";
            RevocationEndpointSuffix = "revoke_token.oauth2";
            AuthorizationEndpointSuffix = "authorization.oauth2";
        }

        /// <summary>
        /// Joins the scope entries with single spaces, for example the entries read and write give
        /// "read write"; null or an empty array gives an empty string.
        /// </summary>
        public static string GetScope(JArray scope)
        {
            string myscope = "";
            if (scope != null)
            {
                foreach (string s in scope)
                {
                    if (myscope.Length > 0)
                    {
                        myscope += " ";
                    }
                    myscope += s;
                }
            }
            return myscope;
        }

        /// <summary>
        /// Reads the short property names as they stand from a dynamic JSON object; assigning
        /// Tenant here also updates the wrapped client.
        /// </summary>
        public void LoadPropertiesFromJSON(dynamic ionApiJson)
        {
            OAuthServer = ionApiJson.pu;
            Tenant = ionApiJson.ti;
            ClientId = ionApiJson.ci;
            ClientSecret = ionApiJson.cs;
            ServiceUser = ionApiJson.saak;
            ServiceKey = ionApiJson.sask;
            RedirectUri = ionApiJson.ru;
            // The scope is converted from an array to the space-separated form the token requests
            // use.
            OAuthScope = GetScope(ionApiJson.sc);

            // keep the default suffixes when the import does not contain them
            TokenEndpointSuffix = ionApiJson.ot ?? TokenEndpointSuffix;
            RevocationEndpointSuffix = ionApiJson.or ?? RevocationEndpointSuffix;
            AuthorizationEndpointSuffix = ionApiJson.oa ?? AuthorizationEndpointSuffix;
        }

        /// <summary>
        /// Password grant using ServiceUser and ServiceKey as the credentials; blocks on the
        /// request and throws SecurityException through HandleTokenResponse on an error response.
        /// </summary>
        public void DoResourceOwnerGrant()
        {
            OAuth2Client oauthClient = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
            m_tokenResponse = oauthClient.RequestResourceOwnerPasswordAsync(ServiceUser, ServiceKey, OAuthScope).Result;
            Logger.Info("DoResourceOwnerGrant - Response received, expires in: " + m_tokenResponse.ExpiresIn);
            HandleTokenResponse();
        }

        public Uri CreateCodeFlowUrl()
        {
            OAuth2Client oauthClient = new OAuth2Client(AuthorizationEndpoint);
            // A fresh state per call replaces any earlier one, so only the URL produced last can
            // complete DoAuthorizationCodeGrant.
            m_state = Guid.NewGuid().ToString("N");
            string nonce = Guid.NewGuid().ToString("N");
            // The redirect URI passed here must match the one sent again when the code is
            // exchanged.
            string codeFlowUrl = oauthClient.CreateCodeFlowUrl(ClientId, OAuthScope, RedirectUri.AbsoluteUri, m_state, nonce);
            return new Uri(codeFlowUrl);
        }

        /// <summary>
        /// Takes the full redirect URI the browser landed on, including the query holding the code
        /// or error.
        /// </summary>
        public void DoAuthorizationCodeGrant(Uri responseUri)
        {
            // Parse the response URL and extract the authorization code flow parameters
            AuthorizeResponse authorizeResponse = new AuthorizeResponse(responseUri.AbsoluteUri);
            Logger.Info("DoAuthorizationCodeGrant - Authorization Response received");

            // Check for an error response
            if (String.IsNullOrEmpty(authorizeResponse.Error))
            {
                // Check for invalid state
                if (authorizeResponse.State != m_state)
                {
                    // A state that does not match what CreateCodeFlowUrl stored is rejected before
                    // any code is exchanged.
                    string msg = "OAuth2 invalid state returned in response: " + authorizeResponse.Raw;
                    Logger.Error(msg);
                    throw new System.Security.SecurityException(msg);
                }

                // No error, request the access token with the authorization code
                OAuth2Client oauthClient = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
                m_tokenResponse = oauthClient.RequestAuthorizationCodeAsync(authorizeResponse.Code, RedirectUri.AbsoluteUri).Result;
                Logger.Info("DoAuthorizationCodeGrant - Response received, expires in: " + m_tokenResponse.ExpiresIn);
                HandleTokenResponse();
            }
            else
            {
                string msg = "DoAuthorizationCodeGrant - Authorization Response Error: " + authorizeResponse.Error;
                Logger.Error(msg);
                throw new System.Security.SecurityException(msg);
            }
        }

        /// <summary>
        /// The timer is cancelled before revoking so no further refresh is scheduled by this
        /// handler.
        /// </summary>
        public void Dispose()
        {
            CancelTimer();
            // if no token is still in use, then we revoke our ones
            RevokeTokens(false);
        }

        public void DisposeKeepGrant()
        {
            CancelTimer();
            // if token is still in use, then we keep our refresh token
            RevokeTokens(true);
        }

        /// <summary>
        /// Starts a session from a refresh token kept by the caller, for example one delivered
        /// earlier through RefreshTokenChanged.
        /// </summary>
        public void DoResumeAccess(string refreshToken)
        {
            Logger.Info("DoResumeAccess - Refresh Token received");

            // If a client application is registered to keep the end user logged in, 
            // it can optionally request a refresh token along with the other response parameters
            OAuth2Client oauthClient = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
            m_tokenResponse = oauthClient.RequestRefreshTokenAsync(refreshToken).Result;
            Logger.Info("DoResumeAccess - Response received, expires in: " + m_tokenResponse.ExpiresIn);
            HandleTokenResponse();
        }

        /// <summary>
        /// Timer callback; the parameter is the timer state, which StartRefreshTask passes as null.
        /// </summary>
        private void RefreshToken(object dummy)
        {
            if (m_lastRefreshToken == null)
            {
                return;
            }

            try
            {
                OAuth2Client oauthClient = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
                m_tokenResponse = oauthClient.RequestRefreshTokenAsync(m_lastRefreshToken).Result;
                Logger.Info("RefreshToken - Response received, expires in: " + m_tokenResponse.ExpiresIn);
                // An error response makes HandleTokenResponse throw, which lands in the catch
                // below just like a network failure.
                HandleTokenResponse();
            }
            catch (Exception e)
            {
                Logger.Error("RefreshToken Exception", e);

                // try again in half the time as long as the due time is above 8 seconds
                if (m_lastDueTime > 8000)
                {
                    StartRefreshTask(m_lastDueTime / 2);
                }
                else
                {
                    Logger.Error("We give up refreshing the OAuth2 token!!!");
                }
            }
        }

        private void HandleTokenResponse()
        {
            // Success path; an error response is logged and thrown as SecurityException instead.
            if (!m_tokenResponse.IsError)
            {
                // it's a bearer token
                m_lnWebClient.BearerToken = m_tokenResponse.AccessToken;

                // the response may contain a refresh token
                if (null != m_tokenResponse.RefreshToken)
                {
                    m_lastRefreshToken = m_tokenResponse.RefreshToken;
                }

                // Check the access token expires_in property to determine when it is due to expire. 
                // Request a new access token using the refresh token before the old one expires.
                if (m_tokenResponse.ExpiresIn > 0 && null != m_lastRefreshToken)
                {
                    // The event fires only when this response brought a refresh token, not when an
                    // earlier one is reused.
                    if (null != m_tokenResponse.RefreshToken && null != RefreshTokenChanged)
                    {
                        RefreshTokenChanged(m_tokenResponse.RefreshToken);
                    }

                    // Refresh at half the lifetime in milliseconds: expires_in 7200 gives
                    // 3,600,000 ms; anything above Int32.MaxValue is clamped so the cast to int
                    // fits the Timer.
                    long dueTime = m_tokenResponse.ExpiresIn * 1000 / 2;
                    if (dueTime > Int32.MaxValue)
                    {
                        dueTime = Int32.MaxValue;
                    }

                    // Start Timer to handle the refresh later
                    StartRefreshTask((int)dueTime);
                }
            }
            else
            {
                string msg = "OAuth2 error response: ";
                // HTTP failures report their reason, protocol errors report the raw response body.
                if (m_tokenResponse.IsHttpError)
                {
                    msg += "HTTP Error: " + m_tokenResponse.HttpErrorReason;
                }
                else
                {
                    msg += m_tokenResponse.Raw;
                }
                Logger.Error(msg);
                throw new System.Security.SecurityException(msg);
            }
        }

        /// <summary>
        /// The period is Infinite, so each timer fires once; the next refresh is armed by the
        /// following HandleTokenResponse.
        /// </summary>
        private void StartRefreshTask(int dueTime)
        {
            Logger.Info("StartRefreshTask with dueTime: " + dueTime);

            // start Timer to handle the refresh of the access token
            CancelTimer();
            m_lastDueTime = dueTime;
            TimerCallback callBack = new TimerCallback(RefreshToken);
            m_timer = new Timer(callBack, null, dueTime, System.Threading.Timeout.Infinite);
        }

        private void CancelTimer()
        {
            // get rid of an unused timer
            if (null != m_timer)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Does nothing when no token was obtained or the last response was an error; failures are
        /// logged and not rethrown, so disposal does not throw from here.
        /// </summary>
        private void RevokeTokens(bool keepRefreshToken)
        {
            if (null != m_tokenResponse && !m_tokenResponse.IsError)
            {
                try
                {
                    // revoke access token
                    if (null != m_tokenResponse.AccessToken)
                    {
                        RevokeToken(m_tokenResponse.AccessToken, "access_token");
                    }

                    // if not explicitly used, then we revoke ours too
                    if (!keepRefreshToken && null != m_lastRefreshToken)
                    {
                        // revoke refresh token, if present
                        RevokeToken(m_lastRefreshToken, "refresh_token");
                        if (null != RefreshTokenChanged)
                        {
                            // Tells subscribers the stored refresh token is no longer valid.
                            RefreshTokenChanged(null);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("RevokeTokens Exception", e);
                }
            }
        }

        /// <summary>
        /// Posts a form with token and token_type_hint to the revocation endpoint using the client
        /// id and secret as basic authentication, and returns whether the status code was a
        /// success.
        /// </summary>
        private Boolean RevokeToken(string token, string tokenType)
        {
            Logger.Info("RevokeToken, type: '" + tokenType + "'");

            var httpClient = new HttpClient(new HttpClientHandler());
            httpClient.SetBasicAuthentication(ClientId, ClientSecret);

            var values = new Dictionary<string, string>
                {
                    { "token", token },
                    { "token_type_hint", tokenType }
                };

            var response = httpClient.PostAsync(RevocationEndpoint, new FormUrlEncodedContent(values)).Result;
            return response.IsSuccessStatusCode;
        }

        private Uri TokenEndpoint
        {
            get
            {
                string retVal = OAuthServer;
                // Adds a slash only when the server value lacks one, so base and base/ both give
                // base/token.oauth2 with the default suffix.
                string separator = retVal.EndsWith("/") ? "" : "/";
                return new Uri(OAuthServer + separator + TokenEndpointSuffix);
            }
        }

        private Uri RevocationEndpoint
        {
            get
            {
                string retVal = OAuthServer;
                string separator = retVal.EndsWith("/") ? "" : "/";
                // Same joining rule as TokenEndpoint, with the revocation suffix.
                return new Uri(OAuthServer + separator + RevocationEndpointSuffix);
            }
        }

        private Uri AuthorizationEndpoint
        {
            get
            {
                string retVal = OAuthServer;
                string separator = retVal.EndsWith("/") ? "" : "/";
                // Same joining rule as TokenEndpoint, with the authorization suffix used for the
                // code flow URL.
                return new Uri(OAuthServer + separator + AuthorizationEndpointSuffix);
            }
        }
    }
}
