/*
 * Abstract view model base whose Dispose override does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public abstract class ContainerViewModel : ViewModel
    {
        public override void Dispose()
        {
        }
    }
}
