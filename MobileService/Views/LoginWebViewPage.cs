using System;
using Dorveren.MobileX.Common.Authentication;
using Dorveren.MobileX.MobileService.Controls;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The ION API sign-in (AuthorizationCodeLoginWebViewCallback): the app's web view on the
    /// code flow's URL; the server's redirect to the redirect URI is not loaded but handed to
    /// LoginDone, and the page closes. Back hands on the error page's URL, a refused sign-in.
    /// </summary>
    public class LoginWebViewPage : ContentPage
    {
        private readonly Action<Uri> _loginDone;
        private bool _isDone;

        public LoginWebViewPage(Uri url, Uri redirectUri, Action<Uri> loginDone)
        {
            _loginDone = loginDone;
            Title = Text("Login");
            var webView = new MXWebView { Source = new UrlWebViewSource { Url = url.AbsoluteUri } };
            webView.Navigating += (sender, e) =>
            {
                if (e.Url.StartsWith(redirectUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    Done(new Uri(e.Url));
                }
            };
            Content = webView;
        }

        protected override bool OnBackButtonPressed()
        {
            Done(new Uri(AuthorizationCodeAuthenticator.RESPONSE_URI_ERROR));
            return true;
        }

        private void Done(Uri responseUri)
        {
            if (_isDone)
            {
                return;
            }

            _isDone = true;
            Navigation.PopModalAsync();
            _loginDone(responseUri);
        }
    }
}
