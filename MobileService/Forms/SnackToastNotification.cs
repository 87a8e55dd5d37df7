using System;

namespace Dorveren.MobileX.MobileService.Forms
{
    /// <summary>
    /// A short message shown at the bottom of the screen, optionally with one action.
    /// </summary>
    public class SnackToastNotification
    {
        public string Message { get; set; }

        /// <summary>
        /// How long the message shows, in the platform's terms (on Android a Snackbar length).
        /// </summary>
        public int Duration { get; set; }

        public string ActionText { get; set; }

        /// <summary>
        /// Runs when the action is tapped; it receives the platform's view.
        /// </summary>
        public Action<object> Action { get; set; }

        /// <summary>
        /// The platform's shown notification, kept so that it can be hidden again.
        /// </summary>
        public object ToastSnack { get; set; }
    }
}
