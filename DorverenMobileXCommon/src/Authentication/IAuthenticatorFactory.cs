/*
 * Contract for a factory that hands out IAuthenticator instances.
 */
namespace Dorveren.MobileX.Common.Authentication
{
    public interface IAuthenticatorFactory
    {
        IAuthenticator CreateAuthenticator();
    }
}
