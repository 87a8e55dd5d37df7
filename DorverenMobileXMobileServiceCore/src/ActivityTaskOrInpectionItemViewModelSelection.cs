/*
 * Pairs an ActivityTaskItemViewModel with an ActivityInspectionItemViewModel in one holder that
 * has two independently settable properties and no logic.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.ViewModels;

namespace Dorveren.MobileX.MobileService.Core
{
    public class ActivityTaskOrInpectionItemViewModelSelection
    {
        public ActivityTaskItemViewModel taskItemViewModel { get; set; }
        public ActivityInspectionItemViewModel inspectionItemViewModel { get; set; }
    }

}
