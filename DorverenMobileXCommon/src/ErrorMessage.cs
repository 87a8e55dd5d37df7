/*
 * Wraps one validation message text, which the constructor sets.
 */
namespace Dorveren.MobileX.Common
{
    public class ErrorMessage
    {
        public ErrorMessage(string message)
        {
            Message = message;
        }
        public string Message { get; set; }
    }
}
