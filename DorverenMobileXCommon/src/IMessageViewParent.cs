/*
 * Parent side of a view with up to three buttons; each button has an option parameter and an
 * enable method.
 */
namespace Dorveren.MobileX.Common
{
    public interface IMessageViewParent
    {
        void ExecuteCancel();

        object OkAlikeButtonOptionParameter { get; set; }
            
        object CancelAlikeButtonOptionParameter { get; set; }
        
        object ThirdButtonOptionParameter { get; set; }
        
        /// <summary>
        /// enable defaults to true; passing false disables the button.
        /// </summary>
        void EnableOkAlikeButton(bool enable=true);
        
        void EnableCancelAlikeButton(bool enable=true);

        void EnableThirdButton(bool enable = true);
    }
}
