/*
 * Stands in for the login controller so callers can hold one object while the real implementation
 * is set or swapped later. Every member except OnAuthenticatorSet forwards straight to
 * LoginAccessControllerImplementation, which must be set before any call or event subscription, or
 * a NullReferenceException follows. OnAuthenticatorSet belongs to the proxy itself and is
 * re-raised from whichever AuthenticatorProvider is assigned, which may be a different object from
 * the controller implementation. Dispose only detaches that forwarding.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using VALROVIA.Backend.OAuth;
using VALROVIA.TorbeRia;
using VALROVIA.Backend.Authenticator;

namespace TellaRel.Login
{
    public class LoginAccessControllerProxy : ILoginAccessController, ILoginAccessWithSharedKeystoreController, IAuthenticatorProvider, IDisposable
    {
        public ILoginAccessController LoginAccessControllerImplementation { get; set; }

        IAuthenticatorProvider authenticatorProviderImplementation;

        public IAuthenticatorProvider AuthenticatorProvider
        {
            get => authenticatorProviderImplementation;
            // Detaches from the old provider before attaching, so reassigning the same instance
            // leaves a single subscription, and assigning null just detaches.
            set
            {
                if (authenticatorProviderImplementation != null)
                {
                    authenticatorProviderImplementation.OnAuthenticatorSet -= ForwardAuthenticatorSet;
                }

                authenticatorProviderImplementation = value;
                if (authenticatorProviderImplementation != null)
                {
                    // Forwarded through a method, so handlers added to the proxy later are reached too.
                    authenticatorProviderImplementation.OnAuthenticatorSet += ForwardAuthenticatorSet;
                }
            }
        }

        /// <summary>
        /// AuthenticatorProvider stays assigned; only the forwarding subscription is removed.
        /// </summary>
        public void Dispose()
        {
            if (authenticatorProviderImplementation != null)
            {
                authenticatorProviderImplementation.OnAuthenticatorSet -= ForwardAuthenticatorSet;
            }
        }

        private void ForwardAuthenticatorSet(IAuthenticator authenticator)
        {
            OnAuthenticatorSet?.Invoke(authenticator);
        }

        public event Action<IAuthenticator> OnAuthenticatorSet;

        /// <summary>
        /// Subscriptions go to whichever implementation is set at that moment; replacing
        /// LoginAccessControllerImplementation later does not move them, so removal must happen
        /// while the same implementation is set.
        /// </summary>
        public event CurrentUserEvent OnCurrentUserChanged
        {
            add { LoginAccessControllerImplementation.OnCurrentUserChanged += value; }
            remove { LoginAccessControllerImplementation.OnCurrentUserChanged -= value; }
        }

        public event Action<AuthorizationToken> OnSuccessfulAuthentication
        {
            add { LoginAccessControllerImplementation.OnSuccessfulAuthentication += value; }
            remove { LoginAccessControllerImplementation.OnSuccessfulAuthentication -= value; }
        }

        public event Action<string> OnFailedAuthentication
        {
            add { LoginAccessControllerImplementation.OnFailedAuthentication += value; }
            remove { LoginAccessControllerImplementation.OnFailedAuthentication -= value; }
        }

        public string CurrentUserID
        {
            get => LoginAccessControllerImplementation.CurrentUserID;
            set => LoginAccessControllerImplementation.CurrentUserID = value;
        }

        public bool CurrentUserIsStubUser => LoginAccessControllerImplementation.CurrentUserIsStubUser;

        public string PreviousUserID => LoginAccessControllerImplementation.PreviousUserID;

        public bool PreviousUserWasStubUser
        {
            get => LoginAccessControllerImplementation.PreviousUserWasStubUser;
            set => LoginAccessControllerImplementation.PreviousUserWasStubUser = value;
        }

        public bool LoggedIn => LoginAccessControllerImplementation.LoggedIn;
        public bool LoggingIn => LoginAccessControllerImplementation.LoggingIn;

        public bool SessionExpired => LoginAccessControllerImplementation.SessionExpired;

        public UniTask<AuthorizationToken> RefreshSession(CancellationToken cancellationToken = default)
        {
            return LoginAccessControllerImplementation.RefreshSession(cancellationToken);
        }

        public UniTask<AuthorizationToken> Login(
            CancellationToken cancellationToken = default)
        {
            return LoginAccessControllerImplementation.Login(cancellationToken);
        }

        public UniTask<string> Logout(
            CancellationToken cancellationToken = default, bool forceLogout = false)
        {
            return LoginAccessControllerImplementation.Logout(cancellationToken, forceLogout);
        }

        public void LoadSession()
        {
            LoginAccessControllerImplementation.LoadSession();
        }

        public void AttemptAuthenticate()
        {
            LoginAccessControllerImplementation.AttemptAuthenticate();
        }

        public void CancelAttempt()
        {
            LoginAccessControllerImplementation.CancelAttempt();
        }

        public void SetTokenAndUser(AuthorizationToken newToken)
        {
            LoginAccessControllerImplementation.SetTokenAndUser(newToken);
        }

        /// <summary>
        /// Unlike the controller, backendEnvironment has no default here, so callers pass an empty
        /// string to get all users unfiltered.
        /// </summary>
        public SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment)
        {
            return LoginAccessControllerImplementation.GetUsersFromSharedKeystore(clearCache, backendEnvironment);
        }

        /// <summary>
        /// Casts to ILoginAccessWithSharedKeystoreController, so an implementation without that
        /// interface throws InvalidCastException here.
        /// </summary>
        public void AddUserToSharedKeystore(SharedLoginUser user, bool skipValidation = false)
        {
            ((ILoginAccessWithSharedKeystoreController)LoginAccessControllerImplementation).AddUserToSharedKeystore(
                user, skipValidation);
        }

        public void RemoveUserFromSharedKeystore(string uuid)
        {
            LoginAccessControllerImplementation.RemoveUserFromSharedKeystore(uuid);
        }

        public void ClearSharedKeystore()
        {
            LoginAccessControllerImplementation.ClearSharedKeystore();
        }
    }
}
