using Dorveren.MobileX.Common.Sync;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// A file sent to LN (FileUploadViewModel): its name and size, the upload started and
    /// cancelled here, its progress and status; the page closes once the upload allows it.
    /// </summary>
    public class FileUploadPage : ContentPage
    {
        private readonly FileUploadViewModel _viewModel;

        public FileUploadPage(FileUploadViewModel viewModel)
        {
            _viewModel = viewModel;
            Title = Text("FileUpload");
            BindingContext = viewModel;

            var progress = new ProgressBar();
            progress.SetBinding(ProgressBar.ProgressProperty, nameof(FileUploadViewModel.FileUploadProgress));

            Content = new StackLayout
            {
                Children =
                {
                    Value(nameof(FileUploadViewModel.FileName)),
                    Value(nameof(FileUploadViewModel.FileSizeDisplayText)),
                    progress,
                    Value(nameof(FileUploadViewModel.UploadStatus)),
                    Button("Upload", viewModel.Upload).VisibleWhen(nameof(FileUploadViewModel.IsUploadVisible)).EnabledWhen(nameof(FileUploadViewModel.IsUploadEnabled)),
                    Button("Cancel", viewModel.CancelUpload).VisibleWhen(nameof(FileUploadViewModel.IsCancelUploadVisible)).EnabledWhen(nameof(FileUploadViewModel.IsCancelUploadEnabled))
                }
            };
        }

        /// <summary>Back closes the upload as the view model allows (asking first while it runs).</summary>
        protected override bool OnBackButtonPressed()
        {
            _viewModel.CloseUpload(closed =>
            {
                if (closed)
                {
                    _viewModel.Dispose();
                    OnMainThread(() => Navigation.PopAsync());
                }
            });
            return true;
        }
    }
}
