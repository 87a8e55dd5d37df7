// Stand-in for the device's browser engine under a web view (Android's WebView with the app's
// MXWebViewRenderer): loads a page from its URL, asks for user and password where the server asks
// (HTTP Basic, as the renderer's sign-in dialog), follows redirects, each passed to the element's
// Navigating first (a handler may cancel it), and keeps the page's text for TextScreen to show.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dorveren.MobileX.MobileService.Controls;
using Xamarin.Forms;

namespace Dorveren.MobileX.Host
{
    internal sealed class WebBrowser
    {
        /// <summary>What a web view shows: its page's text and, while the server asks, the sign-in.</summary>
        public sealed class Page
        {
            public string Url;
            public string Text = "";
            public SignIn SignIn;
        }

        /// <summary>The server's request for a user and password (the renderer's dialog).</summary>
        public sealed class SignIn
        {
            public string Title;
            public string UserCaption;
            public string PasswordCaption;
            public string OkText;
            public string CancelText;
            public string User;
            public string Password;
            public Action Proceed;
            public Action Cancel;
        }

        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly ConditionalWeakTable<WebView, Page> _pages = new ConditionalWeakTable<WebView, Page>();
        private readonly Action<Action> _onMainThread;

        public WebBrowser(Action<Action> onMainThread)
        {
            _onMainThread = onMainThread;
        }

        /// <summary>The page web shows; a new URL in its source is loaded first.</summary>
        public Page Show(WebView web)
        {
            var page = _pages.GetOrCreateValue(web);
            var url = ((UrlWebViewSource)web.Source).Url;
            if (page.Url != url)
            {
                page.Url = url;
                Load(web, page, new Uri(url), null);
            }

            return page;
        }

        private void Load(WebView web, Page page, Uri url, string basic)
        {
            page.SignIn = null;
            Task.Run(async () =>
            {
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (basic != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
                    }

                    using (var response = await Http.SendAsync(request))
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        var location = response.Headers.Location;
                        var asks = response.StatusCode == HttpStatusCode.Unauthorized && response.Headers.WwwAuthenticate.ToString().StartsWith("Basic");
                        _onMainThread(() =>
                        {
                            if ((int)response.StatusCode / 100 == 3 && location != null)
                            {
                                Redirect(web, page, new Uri(url, location));
                            }
                            else if (asks)
                            {
                                Ask(web, page, url, body);
                            }
                            else
                            {
                                page.Text = TextOf(body);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    _onMainThread(() => page.Text = e.Message);
                }
            });
        }

        private void Redirect(WebView web, Page page, Uri url)
        {
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url.AbsoluteUri }, url.AbsoluteUri);
            if (web is MXWebView mxWebView)
            {
                mxWebView.LoadingUrl(navigating);
            }
            else
            {
                ((IWebViewController)web).SendNavigating(navigating);
            }

            if (!navigating.Cancel)
            {
                Load(web, page, url, null);
            }
        }

        /// <summary>Asks for user and password; a refused pair makes the server ask again.</summary>
        private void Ask(WebView web, Page page, Uri url, string body)
        {
            var mxWebView = web as MXWebView;
            var signIn = new SignIn
            {
                Title = (mxWebView?.GetAuthenticationRequiredLabel() ?? "AuthenticationRequired") + " " + url.Authority,
                UserCaption = mxWebView?.GetUsernameLabel() ?? "Username",
                PasswordCaption = mxWebView?.GetPasswordLabel() ?? "Password",
                OkText = mxWebView?.GetOkLabelString() ?? "OK",
                CancelText = mxWebView?.GetCancelLabelString() ?? "Cancel"
            };
            signIn.Proceed = () => Load(web, page, url, Convert.ToBase64String(Encoding.UTF8.GetBytes(signIn.User + ":" + signIn.Password)));
            signIn.Cancel = () =>
            {
                page.SignIn = null;
                page.Text = TextOf(body);
            };
            page.SignIn = signIn;
        }

        private static string TextOf(string html) => Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ").Trim();
    }
}
