/*
 * Rental variant of the other-cost view model: it keeps all of that behaviour but records the cost
 * as rental and never allows the unit cost to be edited.
 */
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class ActivityNewOtherCostRentalViewModel : ActivityNewOtherCostOtherViewModel
    {
        public ActivityNewOtherCostRentalViewModel() :
            base()
        {
            SelectedCostType = OtherCost.CostType.Rental;
        }

        public override bool IsUnitCostEditable { get { return false; } }
    }
}
