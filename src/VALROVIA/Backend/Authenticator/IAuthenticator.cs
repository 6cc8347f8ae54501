namespace VALROVIA.Backend.Authenticator
{
    public interface IAuthenticator
    {
        /// <summary>
        /// The value of the Authorization header for backend calls, or null without a token.
        /// </summary>
        string GetAuthorizationHeader();
    }
}
