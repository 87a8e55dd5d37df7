/*
 * Holds an authentication outcome: a success flag, true by default, and an optional error message.
 */
namespace Dorveren.MobileX.Common.Authentication
{
    public class AuthenticationResult
    {
        public AuthenticationResult(bool isSuccess = true)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }
}
