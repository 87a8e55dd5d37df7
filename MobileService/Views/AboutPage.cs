using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Sync;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using TinyIoC;
using Xamarin.Forms;
using static Dorveren.MobileX.MobileService.Views.ViewParts;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// About the app (AboutViewModel): its version and build, the notice and the products it
    /// uses; the app's log file is sent to LN from here (FileUploadPage).
    /// </summary>
    public class AboutPage : ContentPage
    {
        public AboutPage()
        {
            var viewModel = new AboutViewModel();
            Title = Text("About");
            BindingContext = viewModel;
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        Field("Version", nameof(AboutViewModel.VersionName)),
                        Field("Build", nameof(AboutViewModel.Build)),
                        Button("SendLogFile", () => Navigation.PushAsync(new FileUploadPage(new FileUploadViewModel(TinyIoCContainer.Current.Resolve<ICommonPlatform>().GetLogfilePath(), timestamp: true)))),
                        Value(nameof(AboutViewModel.Notice)),
                        List(nameof(AboutViewModel.UsedProducts), null, x => { }, nameof(UsedProduct.Name), nameof(UsedProduct.Version), nameof(UsedProduct.License))
                    }
                }
            };
        }
    }
}
