/*
 * Abstract view model base for menus whose Dispose does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public abstract class MenuViewModel : ViewModel
    {
        public override void Dispose()
        {
        }
    }
}
