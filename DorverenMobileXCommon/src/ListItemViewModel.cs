/*
 * Abstract list-item view model with a ListItemSelected flag kept through the inherited GetValue
 * and SetNewValue; Dispose does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public abstract class ListItemViewModel : ViewModel
    {
        public bool ListItemSelected { get { return GetValue<bool>("ListItemSelected"); } set { SetNewValue(value, "ListItemSelected"); } }

        public override void Dispose()
        {
        }
    }
}
