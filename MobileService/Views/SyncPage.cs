using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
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
    /// download, cancels it, shows its progress, and closes after a successful sync; where a full
    /// download or a data update is pending (the prompts that open it ask for them) it offers that
    /// and stays.
    /// </summary>
    public class SyncPage : ContentPage
    {
        private readonly WeakSubscription<SyncFinished> _syncFinishedSubscription;
        private readonly Button _fullDownload = Button("FullDataDownload", () => AppCore.SyncService.StartManualSyncAsync(true));
        private readonly Button _update = Button("Update", () => AppCore.SyncService.StartManualDownSyncBasedOnDownSyncQueueAsync());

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
                    _fullDownload,
                    _update,
                    Button("Cancel", AppCore.SyncService.CancelSync)
                }
            };

            _syncFinishedSubscription = new WeakSubscription<SyncFinished>(m => OnMainThread(() =>
            {
                // A sync may have found a full download or a data update due (their prompts come
                // while it runs): the page stays to offer it, else it closes after a successful sync.
                ShowOffers();
                if (m.Content?.OverallSyncStatus == SyncServiceStatus.Success && !_fullDownload.IsVisible && !_update.IsVisible)
                {
                    Navigation.PopModalAsync();
                }
            }));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ShowOffers();
        }

        private void ShowOffers()
        {
            // As AfterLoginActions asks: not while the first (or an unfinished long) download is due.
            var data = CommonAppCore.DataConnection;
            var isLongDownSyncDue = !SyncStatus.GetHighestServerEndDate(data).HasValue || LongDownSync.IsInProgress(data);
            _fullDownload.IsVisible = !isLongDownSyncDue && FullDataDownload.IsFullDataDownloadNeeded(data);
            _update.IsVisible = !isLongDownSyncDue && !_fullDownload.IsVisible && DownSyncQueue.HasObjectsToProcess(data);
        }
    }
}
