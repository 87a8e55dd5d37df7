/*
 * Hands out authenticators that share one OAuth2Handler. The constructor stores the handler, and
 * each CreateAuthenticator call returns a new AuthorizationCodeAuthenticator built around it.
 */
using Dorveren.LN.WebClient;

namespace Dorveren.MobileX.Common.Authentication
{
    public class AuthorizationCodeAuthenticatorFactory : IAuthenticatorFactory
    {
        OAuth2Handler _oauth2Handler;

        public AuthorizationCodeAuthenticatorFactory(OAuth2Handler oauth2Handler)
        {
            _oauth2Handler = oauth2Handler;
        }

        public IAuthenticator CreateAuthenticator()
        {
            return new AuthorizationCodeAuthenticator(_oauth2Handler);
        }
    }
}
