/*
 * View model with Parent, RootParent and Controller links and a validator accessor;
 * SetIsChangingAllowed defaults its argument to true.
 */
namespace Dorveren.MobileX.Common
{
    public interface IViewModel
    {
        void Dispose();

        IViewModel Parent { get; set; }

        IViewModel RootParent { get; set; }
        
        IViewModel Controller { get; set; }
        
        bool IsChangingAllowed { get; set; }

        void SetIsChangingAllowed(bool isChangingAllowed=true);

        INotifyValidationErrorInfo GetValidatorObject();
    }
}
