/*
 * Visit model type that adds nothing to VisitModel beyond a parameterless constructor.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  public class VisitContainerModel : VisitModel
  {
    public VisitContainerModel()
    {

    }
  }
}
