using System;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Each observable emits once and completes, or fails with OnError.
    /// </summary>
    public interface IOAuthRxManager
    {
        OAuthManager BaseManager { get; }

        /// <summary>
        /// Browser sign-in: emits the token of the account that signed in.
        /// </summary>
        IObservable<AuthorizationToken> Authenticate();

        /// <summary>
        /// Renews BaseManager.CurrentToken in place and emits it.
        /// </summary>
        IObservable<AuthorizationToken> RefreshToken();

        /// <summary>
        /// Emits true when the current token was revoked (or there was none), false when the
        /// server refused or could not be reached.
        /// </summary>
        IObservable<bool> RevokeToken();

        OAuthSettings GetOauthSettings();
    }
}
