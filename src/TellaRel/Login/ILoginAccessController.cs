/*
 * Contract for signing the app's user in and out, tracking the current and previous user, and
 * reading or clearing the accounts kept in the device-shared keystore.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Login
{
    /// <summary>
    /// Handler that receives a user id.
    /// </summary>
    public delegate void CurrentUserEvent(string userId);

    /// <summary>
    /// Sign-in state of the app's user and the device-shared list of signed-in accounts.
    /// </summary>
    public interface ILoginAccessController
    {
        event CurrentUserEvent OnCurrentUserChanged;
        event Action<AuthorizationToken> OnSuccessfulAuthentication;
        event Action<string> OnFailedAuthentication;

        string CurrentUserID { get; set; }
        bool CurrentUserIsStubUser { get; }
        string PreviousUserID { get; }
        bool PreviousUserWasStubUser { get; set; }
        bool LoggedIn { get; }
        bool LoggingIn { get; }
        bool SessionExpired { get; }

        UniTask<AuthorizationToken> RefreshSession(CancellationToken cancellationToken);
        UniTask<AuthorizationToken> Login(CancellationToken cancellationToken);
        /// <summary>
        /// The cancellation token defaults to none and forceLogout to false.
        /// </summary>
        UniTask<string> Logout(CancellationToken cancellationToken = default, bool forceLogout = false);
        void LoadSession();
        void AttemptAuthenticate();
        void CancelAttempt();
        void SetTokenAndUser(AuthorizationToken newToken);

        SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment);
        void RemoveUserFromSharedKeystore(string uuid);
        void ClearSharedKeystore();

        /// <summary>
        /// Default implementation: true only when LoggedIn is true and SessionExpired is false; an
        /// implementing class can replace it.
        /// </summary>
        bool LoggedInAndSessionValid() => LoggedIn && !SessionExpired;
    }
}
