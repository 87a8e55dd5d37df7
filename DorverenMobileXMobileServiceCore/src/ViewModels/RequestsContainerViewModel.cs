/*
 * A container view model whose Initialize does nothing; everything else is inherited.
 */
namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    using Dorveren.MobileX.Common;

    public class RequestsContainerViewModel : GeneralViewModel
    {
        public void Initialize()
        {            
        }
    }
}
