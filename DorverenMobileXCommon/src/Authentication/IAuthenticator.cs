/*
 * Contract for an asynchronous step that yields an AuthenticationResult.
 */
using System.Threading.Tasks;

namespace Dorveren.MobileX.Common.Authentication
{
    public interface IAuthenticator
    {
        Task<AuthenticationResult> HandleAuthenticationAsync();
    }
}
