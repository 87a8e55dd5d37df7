/*
 * A view that holds a reference to its IMessageViewParent.
 */
namespace Dorveren.MobileX.Common
{
    public interface IMessageView
    {
        IMessageViewParent MessageViewParent { get; set; }
    }
}
