/*
 * Customises the Android WebView behind MXWebView. On element change it enables pinch zoom without
 * on-screen buttons, fits pages to the screen width, and installs a WebViewClient that holds the
 * Forms element. That client turns load, SSL and HTTP-authentication problems into AlertDialogs,
 * labelled through the element's localisation methods. It also asks the element, through
 * LoadingUrl, whether each navigation may go ahead.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.MobileService.Controls;
using Dorveren.MobileX.MobileService.Droid;
using Dorveren.MobileX.MobileService.Theme;
using Xamarin.Forms;

using Xamarin.Forms.Platform.Android;

using WebView = Android.Webkit.WebView;

[assembly: ExportRenderer(typeof(MXWebView), typeof(MXWebViewRenderer))]

namespace Dorveren.MobileX.MobileService.Droid
{
    public class MXWebViewRenderer : WebViewRenderer
    {
        public MXWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control != null)
            {
                // BuiltInZoomControls enables pinch zoom, and setting DisplayZoomControls to false
                // hides the on-screen zoom buttons.
                Control.Settings.BuiltInZoomControls = true;
                Control.Settings.DisplayZoomControls = false;
                // Overview mode together with a wide viewport zooms the page out so its full width
                // fits the screen.
                Control.Settings.LoadWithOverviewMode = true;
                Control.Settings.UseWideViewPort = true;

                Control.SetWebViewClient(new CustomWebViewClient((MXWebView)Element));
            }
        }

        private class CustomWebViewClient : WebViewClient
        {
            MXWebView _mxWebViewElement;
            public CustomWebViewClient(MXWebView element)
            {
                _mxWebViewElement = element;
            }

            [Obsolete]
            public override void OnReceivedError(WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
            {
                var builder = new Android.App.AlertDialog.Builder(view.Context);
                builder.SetMessage($"{errorCode.ToString()} : {description}");
                builder.SetPositiveButton(_mxWebViewElement.GetOkLabelString(), (s, e) =>
                {

                });

                builder.Show();
            }

            /// <summary>
            /// The request-based error callback used on newer Android levels builds the same
            /// message from the WebResourceError.
            /// </summary>
            public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
            {
                var builder = new Android.App.AlertDialog.Builder(view.Context);
                builder.SetMessage($"{error.ErrorCode.ToString()} : {error.Description}");
                builder.SetPositiveButton(_mxWebViewElement.GetOkLabelString(), (s, e) =>
                {

                });
                builder.Show();
            }

            public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
            {
                
            }

            /// <summary>
            /// Pressing OK cancels the request, so the page with the certificate problem is not
            /// loaded. The primary SSL error is also logged.
            /// </summary>
            public override void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
            {
                var builder = new Android.App.AlertDialog.Builder(view.Context);
                builder.SetMessage(_mxWebViewElement.GetSslErrorMessageLabelString(error.PrimaryError.ToString()));
                builder.SetPositiveButton(_mxWebViewElement.GetOkLabelString(), (s, e) =>
                {
                    handler.Cancel();
                });
                builder.Show();
                Logger.Info(error.PrimaryError.ToString());
            }


            public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
            {
                var builder = new global::Android.App.AlertDialog.Builder(view.Context);
                // The inflated layout supplies the text views and input fields that are looked up
                // after the dialog is shown.
                builder.SetView(LayoutInflater.From(view.Context).Inflate(Resource.Layout.webview_authentication_challenge_layout, null, false));
                global::Android.Widget.EditText userNameText = null;
                global::Android.Widget.EditText passwordText = null;
                // These lambdas read userNameText and passwordText only when a button is pressed,
                // by which time the lookups below have filled them in.
                builder.SetPositiveButton(_mxWebViewElement.GetOkLabelString(), (s, e) =>
                {
                    handler.Proceed(userNameText.Text, passwordText.Text);
                });
                builder.SetNegativeButton(_mxWebViewElement.GetCancelLabelString(), (s, e) =>
                {
                    handler.Cancel();
                });

                // The dialog's content view exists only once Show has created it, which is why
                // every FindViewById call comes after this line.
                var dialog = builder.Show();
                dialog.FindViewById<TextView>(Resource.Id.authChallenge).Text = _mxWebViewElement.GetAuthenticationRequiredLabel();
                dialog.FindViewById<TextView>(Resource.Id.remoteHost).Text = host;

                userNameText = dialog.FindViewById<global::Android.Widget.EditText>(Resource.Id.username);
                passwordText = dialog.FindViewById<global::Android.Widget.EditText>(Resource.Id.password);

                userNameText.Hint = _mxWebViewElement.GetUsernameLabel();
                passwordText.Hint = _mxWebViewElement.GetPasswordLabel();
            }

            [Obsolete("Note: this one is used to support older versions of Android as well.")]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // The element's LoadingUrl may set Cancel on these args. Returning true stops the
                // WebView from loading the URL; otherwise the URL is loaded here explicitly before
                // returning false.
                var nce = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, url);
                _mxWebViewElement.LoadingUrl(nce);
                if (nce.Cancel)
                {
                    return true;
                }
                else
                {
                    view.LoadUrl(url);
                    return false;
                }
            }
        }
    }
}
