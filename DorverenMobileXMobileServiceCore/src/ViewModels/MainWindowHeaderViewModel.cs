/*
 * Tracks whether the main window header offers the menu, driven by three messages. Application
 * start shows the menu unless it is locked, a manual login hides it, and a hide-menu command hides
 * it and sets the lock. The weak subscriptions are created in the constructor and disposed in
 * Dispose.
 */
using System;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class MainWindowHeaderViewModel : ViewModel
    {
        WeakSubscription<ApplicationStartFinished> _applicationStartFinishedSubscription;
        WeakSubscription<ManualLoginInitiated> _manualLoginInitiatedSubscription;
        WeakSubscription<HideMenuCommand> _hideMenuCommandSubscription;
        /// <summary>
        /// Set only by HideMenuCommand; while true, application start leaves the menu hidden until
        /// a later command clears the lock.
        /// </summary>
        bool _isMenuLocked = false;

        private bool _IsMenuAvailable;

        #region "Constructors / Destructors"

        public MainWindowHeaderViewModel()
        {
            _applicationStartFinishedSubscription = new WeakSubscription<ApplicationStartFinished>(new Action<ApplicationStartFinished>(OnApplicationStarted));
            _manualLoginInitiatedSubscription = new WeakSubscription<ManualLoginInitiated>(new Action<ManualLoginInitiated>(OnManualLoginInitiated));
            _hideMenuCommandSubscription = new WeakSubscription<HideMenuCommand>(new Action<HideMenuCommand>(OnHideMenuCommand));
        }

        private void OnHideMenuCommand(HideMenuCommand command)
        {
            IsMenuAvailable = false;
            // The lock is taken from the command, so a command with IsMenuLocked false hides the
            // menu now but lets the next application start show it again.
            _isMenuLocked = command.IsMenuLocked;
        }

        private void OnApplicationStarted(ApplicationStartFinished message)
        {
            if (!_isMenuLocked)
                IsMenuAvailable = true;
        }

        private void OnManualLoginInitiated(ManualLoginInitiated message)
        {
            IsMenuAvailable = false;
        }

        public override void Dispose()
        {
            _applicationStartFinishedSubscription?.Dispose();
            _manualLoginInitiatedSubscription?.Dispose();
            _hideMenuCommandSubscription?.Dispose();
        }

        #endregion

        #region  "Properties"

        public bool IsMenuAvailable
        {
            get { return _IsMenuAvailable; }
            set
            {
                // Raises a change only when the value differs, so repeated messages cause no extra
                // notifications.
                if (!value.Equals(_IsMenuAvailable))
                {
                    _IsMenuAvailable = value;
                    RaisePropertyChanged("IsMenuAvailable");
                }
            }
        }

        #endregion
    }
}
