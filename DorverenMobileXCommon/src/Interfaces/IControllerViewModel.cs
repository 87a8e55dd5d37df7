/*
 * A view model that adds an Initialize step.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IControllerViewModel : IViewModel
    {
        void Initialize();
    }
}
