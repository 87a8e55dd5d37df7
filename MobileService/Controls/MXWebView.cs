using Dorveren.MobileX.Common.Lib;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Controls
{
    /// <summary>
    /// WebView whose renderer takes its dialog texts from the label dictionary and passes each
    /// navigation through the Navigating event, where a handler may cancel it.
    /// </summary>
    public class MXWebView : WebView
    {
        /// <summary>
        /// Called by the renderer before a URL loads; a Navigating handler that sets Cancel stops
        /// the load.
        /// </summary>
        public void LoadingUrl(WebNavigatingEventArgs args)
        {
            SendNavigating(args);
        }

        public string GetOkLabelString()
        {
            return CommonAppCore.LabelDictionary["OK"].LabelText;
        }

        public string GetCancelLabelString()
        {
            return CommonAppCore.LabelDictionary["Cancel"].LabelText;
        }

        /// <summary>
        /// The message text of "SslError", with the SSL error code in place of {0}.
        /// </summary>
        public string GetSslErrorMessageLabelString(string primaryError)
        {
            return CommonAppCore.MessageDictionary["SslError", primaryError];
        }

        public string GetAuthenticationRequiredLabel()
        {
            return CommonAppCore.LabelDictionary["AuthenticationRequired"].LabelText;
        }

        public string GetUsernameLabel()
        {
            return CommonAppCore.LabelDictionary["Username"].LabelText;
        }

        public string GetPasswordLabel()
        {
            return CommonAppCore.LabelDictionary["Password"].LabelText;
        }
    }
}
