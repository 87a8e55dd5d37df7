// Stand-in for Thinktecture.IdentityModel.Client, which no package registry serves here.
// Only the members DorverenLNWebClient's OAuth2Handler calls. The token requests are real HTTP requests to the
// token endpoint, handed on to the served IdentityModel package.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModelClient = IdentityModel.Client;

namespace Thinktecture.IdentityModel.Client
{
    public class OAuth2Client
    {
        private readonly Uri _address;
        private readonly string _clientId;
        private readonly string _clientSecret;

        public OAuth2Client(Uri address)
            : this(address, null, null)
        {
        }

        public OAuth2Client(Uri address, string clientId, string clientSecret)
        {
            _address = address;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        public Task<TokenResponse> RequestResourceOwnerPasswordAsync(string userName, string password, string scope)
        {
            return RequestAsync(client => client.RequestPasswordTokenAsync(userName, password, scope));
        }

        public Task<TokenResponse> RequestAuthorizationCodeAsync(string code, string redirectUri)
        {
            return RequestAsync(client => client.RequestAuthorizationCodeTokenAsync(code, redirectUri));
        }

        public Task<TokenResponse> RequestRefreshTokenAsync(string refreshToken)
        {
            return RequestAsync(client => client.RequestRefreshTokenAsync(refreshToken));
        }

        public string CreateCodeFlowUrl(string clientId, string scope, string redirectUri, string state, string nonce)
        {
            return IdentityModelClient.RequestUrlExtensions.CreateAuthorizeUrl(
                new IdentityModelClient.RequestUrl(_address.AbsoluteUri),
                clientId, "code", scope, redirectUri, state, nonce);
        }

        private async Task<TokenResponse> RequestAsync(Func<IdentityModelClient.TokenClient, Task<IdentityModelClient.TokenResponse>> request)
        {
            // A new HttpClient is created and disposed for each token request, while
            // Thinktecture's OAuth2Client keeps one HttpClient for the client's lifetime.
            using (var httpClient = new HttpClient())
            {
                var client = new IdentityModelClient.TokenClient(httpClient, new IdentityModelClient.TokenClientOptions
                {
                    Address = _address.AbsoluteUri,
                    ClientId = _clientId,
                    ClientSecret = _clientSecret,
                    // Thinktecture's OAuth2Client authenticates the client with HTTP Basic
                    ClientCredentialStyle = IdentityModelClient.ClientCredentialStyle.AuthorizationHeader,
                });
                return new TokenResponse(await request(client).ConfigureAwait(false));
            }
        }
    }

    public class TokenResponse
    {
        private readonly IdentityModelClient.TokenResponse _response;

        internal TokenResponse(IdentityModelClient.TokenResponse response)
        {
            _response = response;
        }

        public bool IsError => _response.IsError;
        public string AccessToken => _response.AccessToken;
        public string RefreshToken => _response.RefreshToken;
        public long ExpiresIn => _response.ExpiresIn;
        public bool IsHttpError => _response.ErrorType == IdentityModelClient.ResponseErrorType.Http;
        public string HttpErrorReason => _response.HttpErrorReason;
        public string Raw => _response.Raw;
    }

    public class AuthorizeResponse : IdentityModelClient.AuthorizeResponse
    {
        public AuthorizeResponse(string raw)
            : base(raw)
        {
        }
    }

    public static class HttpClientExtensions
    {
        public static void SetBasicAuthentication(this HttpClient client, string userName, string password)
        {
            IdentityModelClient.AuthorizationHeaderExtensions.SetBasicAuthentication(client, userName, password);
        }
    }
}
