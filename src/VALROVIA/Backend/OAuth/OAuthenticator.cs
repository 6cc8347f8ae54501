using VALROVIA.Backend.Authenticator;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Reads the token from the manager on every call, so a refreshed token is used without a new
    /// authenticator.
    /// </summary>
    public class OAuthenticator : IAuthenticator
    {
        private readonly OAuthManager manager;

        public OAuthenticator(OAuthManager manager)
        {
            this.manager = manager;
        }

        public string GetAuthorizationHeader()
        {
            var token = manager.CurrentToken;
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
            {
                return null;
            }

            return "Bearer " + token.AccessToken;
        }
    }
}
