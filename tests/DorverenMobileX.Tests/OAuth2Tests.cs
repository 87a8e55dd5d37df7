using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dorveren.LN.WebClient;
using Xunit;

namespace DorverenMobileX.Tests
{
    // DorverenLNWebClient's OAuth2Handler (ION API login) against the LN stand-in's OAuth2 endpoints.
    public class OAuth2Tests : IClassFixture<LnServerFixture>
    {
        private readonly LnServerFixture _server;

        public OAuth2Tests(LnServerFixture server)
        {
            _server = server;
        }

        // Code flow: the browser step signs the LN user in, the handler trades the code for a token
        // (client authenticated as the stand-in requires) and the web client connects with it.
        [Fact]
        public async Task CodeFlowTokenConnectsToTheTenantWebService()
        {
            var client = new LNWebClient(_server.BaseUrl, "MobileServiceX") { Environment = "standin", Company = 100 };
            var handler = new OAuth2Handler(client)
            {
                OAuthServer = _server.BaseUrl + "/as",
                ClientId = "mobileservice",
                ClientSecret = "standin-secret",
                RedirectUri = new Uri("https://localhost/callback"),
                OAuthScope = "",
                Tenant = "STANDIN_TST"
            };

            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                browser.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("engineer:service1")));
                var redirect = await browser.GetAsync(handler.CreateCodeFlowUrl());
                handler.DoAuthorizationCodeGrant(redirect.Headers.Location);
            }

            Assert.False(string.IsNullOrEmpty(client.BearerToken));
            await client.ConnectAsync();
            handler.DisposeKeepGrant();
        }
    }
}
