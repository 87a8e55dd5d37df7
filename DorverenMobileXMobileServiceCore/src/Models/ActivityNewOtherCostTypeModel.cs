/*
 * Holds the assignment passed to Initialize in a model that declares no other members of its own.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  using Dorveren.MobileX.Common;
  using Dorveren.MobileX.Common.Lib;

  public class ActivityNewOtherCostTypeModel : Model
  {
    #region Member Variables

    private AssignmentModel _assignment;

    #endregion Member Variables

    #region Properties

    public void Initialize(
      AssignmentModel assignment)
    {
      this._assignment = assignment;
    }

    #endregion Properties
  }
}
