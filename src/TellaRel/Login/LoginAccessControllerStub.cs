/*
 * Imitates a login controller without a backend. Login, RefreshSession and Logout check and flip a
 * LoggedIn flag, return fixed dummy tokens, and throw when called in the wrong state. LoggedIn
 * starts false until LoadSession derives it from the session's user id or SetTokenAndUser copies a
 * token into the session. Shared keystore reads parse JSON from the injected storage into a users
 * list and substitute empty arrays for anything missing or unparsable.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VALROVIA.Backend.Authenticator;
using VALROVIA.Backend.OAuth;
using Cysharp.Threading.Tasks;
using VALROVIA.TorbeRia;

namespace TellaRel.Login{
    public class LoginAccessControllerStub : ILoginAccessController, ILoginAccessWithSharedKeystoreController
    {
        /// <summary>
        /// Every token this class produces carries this same access token, so nothing downstream
        /// can tell one fake sign-in from another.
        /// </summary>
        private const string FAKE_ACCESS_TOKEN = "<FAKE_ID_TOKEN>";

        /// <summary>
        /// userId starts as "UserStub". CurrentUserID reads and writes it, and Logout returns it.
        /// </summary>
        private string userId = "UserStub";
        private string previousUserID = "";
        private Session _session;
        private ISharedLoginStorage sharedLoginStorage;

        public event CurrentUserEvent OnCurrentUserChanged;
        public event Action<AuthorizationToken> OnSuccessfulAuthentication;
        public event Action<string> OnFailedAuthentication;
        public event Action<string> OnFailedGetUserInfo;
        public event Action<IAuthenticator> OnOAuthenticatorSet;
        public event Action OnAttemptLogout;

        public string PreviousUserID { get { return previousUserID; } set { previousUserID = value; } }
        public bool PreviousUserWasStubUser { get { return previousUserWasStubUser; } set { previousUserWasStubUser = value; } }
        private bool previousUserWasStubUser;
        public string CurrentUserID { get { return userId; } set { userId = value; } }
        public bool CurrentUserIsStubUser { get { return currentUserIsStubUser; } set { currentUserIsStubUser = value; } }
        private bool currentUserIsStubUser;
        public bool LoggedIn {get; private set;}
        /// <summary>
        /// These two properties have neither a setter nor an initializer, so they stay false for
        /// the object's whole lifetime.
        /// </summary>
        public bool LoggingIn {get;}
        public bool SessionExpired {get;}
        

        public LoginAccessControllerStub(ISharedLoginStorage sharedLoginStorage ,Session session)
        {
            this.sharedLoginStorage = sharedLoginStorage;
            this._session = session;
        }

        /// <summary>
        /// Requires LoggedIn. OnSuccessfulAuthentication fires synchronously before the completed
        /// task is returned. When logged out the method throws directly instead of returning a
        /// faulted task, so the exception surfaces at the call site.
        /// </summary>
        public UniTask<AuthorizationToken> RefreshSession(CancellationToken cancellationToken = default)
        {
            if (LoggedIn)
            {
                var result = new AuthorizationToken(FAKE_ACCESS_TOKEN,1234, "dummyRefreshToken", "dummyScope", "dummyTokenType");
                OnSuccessfulAuthentication?.Invoke(result);
                return UniTask.FromResult(result);
            }
            throw new Exception("No logged in");
        }

        /// <summary>
        /// Works only from the logged-out state. LoggedIn is set before the event fires, so
        /// handlers already see the user as logged in. A second call throws.
        /// </summary>
        public UniTask<AuthorizationToken> Login(CancellationToken cancellationToken = default)
        {
            if (!LoggedIn)
            {
                LoggedIn = true;
                var result = new AuthorizationToken(FAKE_ACCESS_TOKEN, 1234, "dummyRefreshToken", "dummyScope", "dummyTokenType");
                OnSuccessfulAuthentication?.Invoke(result);
                return UniTask.FromResult(result);
            }
            throw new Exception("Already logged in");
        }

        /// <summary>
        /// Clears LoggedIn and the session's userData but leaves the session's token, idToken and
        /// userId in place. It returns the userId field, not the id stored in the session.
        /// </summary>
        public UniTask<string> Logout(CancellationToken cancellationToken = default, bool forceLogout = false)
        {
            if (LoggedIn)
            {
                LoggedIn = false;
                _session.Data.userData = null;
                return UniTask.FromResult(userId);
            }
            throw new Exception("No logged in");
        }

        /// <summary>
        /// A session with a null or empty userId counts as logged out. Any other id counts as
        /// logged in, whatever token is stored.
        /// </summary>
        public void LoadSession()
        {
            LoggedIn = !string.IsNullOrEmpty(_session.Data.userId);
        }

        public void AttemptAuthenticate()
        {
            // Login throws synchronously when already logged in, before Forget runs, so that
            // exception propagates out of AttemptAuthenticate instead of being dropped.
            Login().Forget();
        }
        public void CancelAttempt() { }

        /// <summary>
        /// Marks the user as logged in and copies the token, its device secret and its id token
        /// into the session. It raises no event and does not change userId.
        /// </summary>
        public void SetTokenAndUser(AuthorizationToken newToken)
        {
            LoggedIn = true;
            _session.Data.token = newToken;
            _session.Data.deviceSecret = newToken.DeviceSecret;
            _session.Data.idToken = newToken.IdToken;
        }

        public SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment){

            string usersListJson = sharedLoginStorage.GetUsersListJson();
            
            try
            {
                // An empty store parses to null; it is read as an empty list.
                SharedLoginUsersList usersList = JsonUtility.FromJson<SharedLoginUsersList>(usersListJson)
                    ?? new SharedLoginUsersList(new SharedLoginUser[] { }, new SharedLoginUser[] { });

                // Either array can come back null from the JSON. Both are replaced with empty
                // arrays so that Count and loops over them work without null checks.
                if (usersList.users == null)
                {
                    usersList.users = new SharedLoginUser[] { };
                }

                if (usersList.stubUsers == null)
                {
                    usersList.stubUsers = new SharedLoginUser[] { };
                }
                
                return usersList;
            }
            catch (ArgumentException e)
            {
                // Only the JSON's length is logged, not its content, and callers receive an empty
                // list instead of the exception.
                Debug.LogError("unable to parse TestSettings usersListJson (length " + (usersListJson?.Length ?? 0) + ")\n" + e);
                return new SharedLoginUsersList(new SharedLoginUser[] { }, new SharedLoginUser[] { });
            }
        }
        
        public void AddUserToSharedKeystore(SharedLoginUser userToAdd, bool skipValidation = false)
        {
            
        }
        public void RemoveUserFromSharedKeystore(string uuid)
        {
            
        }

        public void ClearSharedKeystore(){

        }
        
    }
}
