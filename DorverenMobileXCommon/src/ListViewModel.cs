/*
 * Abstract view model base for lists whose Dispose override does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public abstract class ListViewModel : ViewModel
    {
        public override void Dispose()
        {
        }
    }
}
