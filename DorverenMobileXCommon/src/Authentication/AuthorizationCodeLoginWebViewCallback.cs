/*
 * Keeps one static, process-wide login callback that takes two Uris and a Uri continuation; it
 * stays null until some code assigns it.
 */
using System;

namespace Dorveren.MobileX.Common.Authentication
{
    public static class AuthorizationCodeLoginWebViewCallback
    {
        static Action<Uri, Uri, Action<Uri>> _loginWebViewCallback;

        public static Action<Uri, Uri, Action<Uri>> LoginWebViewCallback
        {
            get { return _loginWebViewCallback; }
            set { _loginWebViewCallback = value; }
        }
    }
}
