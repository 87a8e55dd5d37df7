/*
 * Abstract view model base whose Dispose override does nothing.
 */
using System.Runtime.CompilerServices;

namespace Dorveren.MobileX.Common
{
    public abstract class DetailViewModel : ViewModel
    {
        public override void Dispose()
        {
        }
    }
}
