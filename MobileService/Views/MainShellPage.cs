using Dorveren.MobileX.MobileService.Core.ViewModels;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService.Views
{
    /// <summary>
    /// The navigation shell after login (MainWindowHeaderViewModel): the side drawer as flyout,
    /// the agenda as detail; the menu is offered while the header allows it.
    /// </summary>
    public class MainShellPage : FlyoutPage
    {
        public MainShellPage()
        {
            BindingContext = new MainWindowHeaderViewModel();
            this.SetBinding(IsGestureEnabledProperty, nameof(MainWindowHeaderViewModel.IsMenuAvailable));
            Flyout = new SideDrawerPage();
            Detail = new NavigationPage(new AgendaPage());
        }
    }
}
