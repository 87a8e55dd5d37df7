using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// The screen that adds an activity to a visit; VisitActivityListViewModel holds it.
    /// </summary>
    public class VisitNewActivityViewModel : DetailViewModel
    {
    }
}
