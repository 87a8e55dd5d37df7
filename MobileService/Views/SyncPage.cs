using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.App;
using TinyMessenger;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The sync view that OpenSyncViewCommand opens (SyncProgressIndicatorViewModel): starts the
    /// download, cancels it, shows its progress, and closes after a successful sync.
    /// </summary>
    public class SyncPage : ContentPage
    {
        private readonly WeakSubscription<SyncFinished> _syncFinishedSubscription;

        public SyncPage()
        {
            BindingContext = new SyncProgressIndicatorViewModel();
            this.SetBinding(TitleProperty, nameof(SyncProgressIndicatorViewModel.SyncTitle));

            var progress = new ProgressBar();
            progress.SetBinding(ProgressBar.ProgressProperty, nameof(SyncProgressIndicatorViewModel.SyncProgress));
            var objectProgress = new ProgressBar();
            objectProgress.SetBinding(ProgressBar.ProgressProperty, nameof(SyncProgressIndicatorViewModel.CurrentObjectSyncProgress));

            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(SyncProgressIndicatorViewModel.SyncStatus)),
                    progress,
                    Value(nameof(SyncProgressIndicatorViewModel.CurrentObjectSync)),
                    objectProgress,
                    Button("Download", () => AppCore.SyncService.StartManualSyncAsync(false)),
                    Button("Cancel", AppCore.SyncService.CancelSync)
                }
            };

            _syncFinishedSubscription = new WeakSubscription<SyncFinished>(m =>
            {
                if (m.Content?.OverallSyncStatus == SyncServiceStatus.Success)
                {
                    OnMainThread(() => Navigation.PopModalAsync());
                }
            });
        }
    }
}
