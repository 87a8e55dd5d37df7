/*
 * Concrete view model with no members of its own; Dispose does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public class GeneralViewModel : ViewModel
    {
        public GeneralViewModel()
        {
        }

        public override void Dispose()
        {
        }
    }
}
