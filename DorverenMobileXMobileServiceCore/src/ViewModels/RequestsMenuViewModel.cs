/*
 * A menu view model with an empty Initialize; all other behaviour comes from MenuViewModel.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using Dorveren.MobileX.Common;

    public class RequestsMenuViewModel : MenuViewModel
    {
        public void Initialize()
        {            
        }
    }
}
