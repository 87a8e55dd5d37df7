using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// The screen that chooses the type of a new other cost line; SelectedOtherCostTypeChanged
    /// carries it.
    /// </summary>
    public class ActivityNewOtherCostTypeViewModel : DetailViewModel
    {
    }
}
