/*
 * Pairs an ActivityOtherCostItemViewModel with an ActivityTravelTimeItemViewModel in one holder
 * that has two independently settable properties and no logic.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.ViewModels;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core
{
	public class ActivityOtherCostListItemViewModelSelection
	{
		public ActivityOtherCostItemViewModel otherCostItemViewModel { get; set; }
		public ActivityTravelTimeItemViewModel travelTimeListItemViewModel { get; set; }
	}
}
