/*
 * Drives sign-in, sign-out and session restore on top of an OAuth manager, and keeps a cached copy
 * of the saved-login list held as JSON in a shared login storage. Login authenticates, raises
 * success or failure events and clears the attempt flags. SetTokenAndUser, called from LoadSession
 * or by outside code, pushes a token into the OAuth manager and the session and decodes the
 * current user ID from it. Logout synchronizes profiles, removes them and wipes profile state,
 * then runs AttemptLogout, which clears the session and revokes the token. The keystore add and
 * remove methods always reload the list, edit the cached object in place and write it back as
 * JSON.
 */
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using TellaRel.Service;
using UniRx;
using System;
using UnityEngine;
using Ralvania.Profiles.Synchronization.Utilities;
using System.Collections.Generic;
using VALROVIA.Backend.Authenticator;
using Newtonsoft.Json;
using System.Linq;
using System.Threading;
using VALROVIA.Backend.Browser.BrowserUtils;
using VALROVIA.Backend.OAuth;
using VALROVIA.TorbeRia;

namespace TellaRel.Login
{
    public class LoginAccessController : ILoginAccessController, ILoginAccessWithSharedKeystoreController, IAuthenticatorProvider
    {
        /// <summary>
        /// Holds the user ID that was current just before the last SetTokenAndUser; it starts
        /// empty, and neither AttemptLogout nor Logout clears it.
        /// </summary>
        private string previousUserID = "";
        private readonly Session session;
        private readonly IOAuthRxManager oAuthObservableManager;
        private readonly ISharedLoginStorage sharedLoginStorage;
        private readonly ISyncProfileManager profileManager;
        private readonly IFactory<IProfile, IProfileStateManager> profileStateManagerFactory;
        private OAuthenticator oAuthenticator;
        /// <summary>
        /// authenticationAttempt guards AttemptAuthenticate against re-entry, while
        /// authenticationInProgress marks a running Login and backs LoggingIn;
        /// EndAuthenticationAttempt clears both.
        /// </summary>
        private bool authenticationInProgress;
        private bool authenticationAttempt;
        /// <summary>
        /// Parsed saved-login list: null until the first read, replaced on each read with
        /// clearCache, and handed out by reference, so edits to the returned object change the
        /// cache.
        /// </summary>
        private SharedLoginUsersList cachedSharedUsersList;
        private bool previousUserWasStubUser;
        public event Action<AuthorizationToken> OnSuccessfulAuthentication;
        public event Action<string> OnFailedAuthentication;
        public event Action<string> OnFailedGetUserInfo;
        public event Action<IAuthenticator> OnAuthenticatorSet;
        public event Action OnAttemptComplete;
        public event Action OnCancelLogin;
        public event CurrentUserEvent OnCurrentUserChanged;
        private string currentUserID;
        public string PreviousUserID => previousUserID;
        /// <summary>
        /// False when logged out, or when any link from the session data down to the user is null.
        /// </summary>
        public bool CurrentUserIsStubUser => LoggedIn && (session?.Data?.userData?.user?.IsStub() ?? false);
        public bool PreviousUserWasStubUser { get => previousUserWasStubUser; set => previousUserWasStubUser = value; }
        /// <summary>
        /// Every assignment raises OnCurrentUserChanged, including null and unchanged values, so
        /// logout and cancel notify listeners too.
        /// </summary>
        public string CurrentUserID
        {
            get => currentUserID;
            set
            {
                currentUserID = value;
                OnCurrentUserChanged?.Invoke(currentUserID);
            }
        }
        /// <summary>
        /// A null or empty ID counts as logged out; AttemptLogout and CancelAttempt rely on this by
        /// setting null.
        /// </summary>
        public bool LoggedIn => !string.IsNullOrEmpty(currentUserID);
        public bool LoggingIn => authenticationInProgress;
        /// <summary>
        /// Also true when no token is set at all, as after Logout nulls it.
        /// </summary>
        public bool SessionExpired =>
            oAuthObservableManager.BaseManager.CurrentToken == null || oAuthObservableManager.BaseManager.CurrentToken.Expired;

        public LoginAccessController(IOAuthRxManager oAuthObservableManager,
            ISharedLoginStorage sharedLoginStorage,
            ISyncProfileManager profileManager,
            Session session,
            IFactory<IProfile, IProfileStateManager> profileStateManagerFactory)
        {
            this.oAuthObservableManager = oAuthObservableManager;
            this.sharedLoginStorage = sharedLoginStorage;
            this.profileManager = profileManager;
            this.session = session;
            this.profileStateManagerFactory = profileStateManagerFactory;
        }
        /// <summary>
        /// Errors from the refresh are not caught and reach the caller; on success the success
        /// event fires, but this method updates neither the user ID nor the session.
        /// </summary>
        public async UniTask<AuthorizationToken> RefreshSession(
            CancellationToken cancellationToken = default)
        {
            AuthorizationToken result = await oAuthObservableManager.RefreshToken().ToUniTask(false, cancellationToken);
            SuccessfulAuthentication(result);
            return result;
        }

        public void LoadSession()
        {
            // A token without an access token is treated as no session, since the user ID is
            // decoded from the access token.
            if (session.Data.token != null && !string.IsNullOrEmpty(session.Data.token.AccessToken))
            {
                SetTokenAndUser(session.Data.token);
            }
            else
            {
                // Still builds an authenticator over the OAuth manager and raises
                // OnAuthenticatorSet, but leaves the user ID as it is.
                SetAuthenticator(null);
            }
        }

        public void AttemptAuthenticate()
        {
            // A second call throws until the running attempt ends through success, failure or
            // CancelAttempt.
            if (authenticationAttempt)
                throw new LoginException("An Authentication Attempt is already running !");

            authenticationAttempt = true;

            // Login sets authenticationInProgress before its first await, so when Forget returns
            // the flag is still true only if authentication is still pending.
            Login().Forget();
            
            // Login already finished synchronously and its events have run; reset both flags so a
            // new attempt can start.
            if (!authenticationInProgress)
            {
                authenticationAttempt = false;
                EndAuthenticationAttempt();
            }
        }

        public async UniTask<AuthorizationToken> Login(
            CancellationToken cancellationToken = default)
        {
            // Set before the await so LoggingIn and AttemptAuthenticate see the attempt at once.
            authenticationInProgress = true;
            try
            {
                var token = await oAuthObservableManager.Authenticate().GetAwaiter();

                // The success event fires before AttemptComplete, so its handlers still see
                // LoggingIn as true; this method does not call SetTokenAndUser itself.
                SuccessfulAuthentication(token);                
                AttemptComplete();

                return token;
            }
            catch (Exception e)
            {
                // Ended before the events, so a handler can start a new attempt (Retry).
                EndAuthenticationAttempt();
                // Both failure events receive the same text from AsErrorMessage, and the caller
                // gets null instead of an exception.
                FailedAuthentication(e);
                FailedGetUserInfo(e);
            }

            return null;
        }

        private static string ExtractUserIdFromToken(string accessToken) 
        {
            return JWTTokenDecoder.ExtractUserIDFromToken(accessToken);
        }

        /// <summary>
        /// Local login state is cleared synchronously, whatever the later result of the returned
        /// revoke observable.
        /// </summary>
        public IObservable<bool> AttemptLogout()
        {
            Debug.Log("LoginAccessController AttemptLogout");
            oAuthenticator = null;
            OnAuthenticatorSet?.Invoke(null);
            session.Data.token = null;
            session.Data.deviceSecret = null;
            session.Data.idToken = null;
            session.Delete();
            session.Save();
            // Raises OnCurrentUserChanged with null after the session has been saved without its
            // token.
            CurrentUserID = null;
            session.Data.GenerateDefaultUserId();   
            PlatformBrowser.ClearBrowsingData();
            // The session destruction endpoint is opened in the platform browser only when the
            // OAuth settings name one.
            if(!string.IsNullOrEmpty(oAuthObservableManager.GetOauthSettings().sessionDestructionEndpoint))
            {
                PlatformBrowser.OpenURL(oAuthObservableManager.GetOauthSettings().sessionDestructionEndpoint, true, false); 
            }
            return oAuthObservableManager.RevokeToken();
        }

        public async UniTask<string> Logout(
            CancellationToken cancellationToken = default,
            bool forceLogout = false)
        {
            if (!LoggedIn)
            {
                throw new LoginException("No user to sign out");
            }

            Debug.Log("===> Logging out");

            // Snapshot the profiles so that removing them below does not change the collection
            // being enumerated.
            var profiles = profileManager.ToList();
            
            // A failed sync throws out of Logout before any profile is removed; forceLogout skips
            // the sync entirely.
            if(!forceLogout)
                await SynchronizeBeforeLogout(profiles, cancellationToken);
            
            foreach(var p in profiles)
            {
                try
                {
                    // A profile that fails to be removed is logged, and the rest are still
                    // removed.
                    profileManager.Remove(p);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            
            // Remove any profile state to make sure we do not run into any junk shenanigans
            var defaultStateManager = profileStateManagerFactory.Create(new Profile("default_k_family_user", string.Empty));
            // Both the fixed default profile and a fresh empty profile get their stored state set
            // to null.
            var newProfileStateManager = profileStateManagerFactory.Create(new Profile());
            var newState = newProfileStateManager.GetState();
            var defaultState = defaultStateManager.GetState();

            // We really don't want to send reset state to the server, so make sure we do not run into trouble
            // with SynchronizationManager.Synchronize
            if (newState != null)
            {
                newProfileStateManager.SetState(null);
            }
            if (defaultState != null)
            {
                defaultStateManager.SetState(null);
            }
            
            // Captured now because AttemptLogout sets CurrentUserID to null.
            var loggedOut = currentUserID;
            // If the revoke observable errors, the exception propagates and the token reset below
            // does not run.
            var loggedOutOfAuth = await AttemptLogout().ToUniTask(false, cancellationToken);
            oAuthObservableManager.BaseManager.CurrentToken = null;

            // By this point the session and profiles are already cleared, so a false result
            // reports a failed revoke rather than a user who is still signed in.
            if (!loggedOutOfAuth)
            {
                throw new LoginAccessException("Attempt logout failed", null);
            }

            return loggedOut;
        }

        private async UniTask SynchronizeBeforeLogout(
            IEnumerable<IProfile> profiles,
            CancellationToken cancellationToken = default)
        {
            // All profiles are synchronized concurrently rather than one after another.
            var synchronizeBeforeLoggingOut =
                profiles.Select(p => profileManager.Synchronize(p, cancellationToken))
                    .WhenAllOrException();
            
            foreach (var sync in await synchronizeBeforeLoggingOut)
            {
                // Failures carrying ProfileStateSynchronizationException are tolerated; any other
                // failed result aborts the logout and becomes the inner exception.
                if (!sync.IsSuccess && !(sync.Exception is ProfileStateSynchronizationException))
                {
                    // Sync with server failed
                    throw new LoginAccessException(
                        "Some profile could not be synchronized",
                        sync.Exception);
                }
            }
        }

        /// <summary>
        /// Clears the flags and the user without dismissing the browser or raising failure events;
        /// the flags reset first, so an OnCancelLogin handler can start a new attempt.
        /// </summary>
        public void CancelAttempt()
        {
            EndAuthenticationAttempt();
            CurrentUserID = null;
            OnCancelLogin?.Invoke();
        }

        private void SetAuthenticator(AuthorizationToken authorizationToken)
        {
            // A new authenticator replaces any previous one on every call.
            oAuthenticator = new OAuthenticator(oAuthObservableManager.BaseManager);
            OnAuthenticatorSet?.Invoke(oAuthenticator);
        }

        private void SuccessfulAuthentication(
            AuthorizationToken authorizationToken)
        {
            // Dismisses the browser and clears only authenticationAttempt;
            // authenticationInProgress stays set until AttemptComplete.
            DestroyBrowser();
            authenticationAttempt = false;
            OnSuccessfulAuthentication?.Invoke(authorizationToken);
        }

        public void SetTokenAndUser(AuthorizationToken newToken)
        {
            // Order matters: the token goes in first, previousUserID is captured before
            // CurrentUserID is overwritten, and the session copy is read back from the manager.
            oAuthObservableManager.BaseManager.CurrentToken = newToken;
            previousUserID = CurrentUserID;
            Debug.Log("previousUserID set to: " + previousUserID);
            // Decodes the user ID from the JWT access token; the assignment raises
            // OnCurrentUserChanged.
            CurrentUserID = ExtractUserIdFromToken(newToken.AccessToken);
            Debug.Log("CurrentUserID set to: " + CurrentUserID);
            SetAuthenticator(newToken);
            session.Data.token = oAuthObservableManager.BaseManager.CurrentToken;

            // Without a device secret, the session keeps its earlier deviceSecret and idToken;
            // nothing is saved to disk here.
            if (!string.IsNullOrWhiteSpace(session.Data.token.DeviceSecret))
            {
                session.Data.deviceSecret = session.Data.token.DeviceSecret;
                session.Data.idToken = session.Data.token.IdToken;
            }
        }

        private void DestroyBrowser()
        {
            // Skipped inside the Unity editor.
            if (!Application.isEditor)
            {
                PlatformBrowser.Dismiss();
            }
        }

        private void FailedGetUserInfo(object error)
        {
            OnFailedGetUserInfo?.Invoke(AsErrorMessage(error));
        }

        private void FailedAuthentication(object error)
        {
            DestroyBrowser();

            OnFailedAuthentication?.Invoke(AsErrorMessage(error));
        }

        private void AttemptComplete()
        {
            EndAuthenticationAttempt();

            OnAttemptComplete?.Invoke();
        }

        private void EndAuthenticationAttempt()
        {
            authenticationAttempt = false;
            authenticationInProgress = false;
        }

        private static string AsErrorMessage(object error)
        {
            // A null error yields the UnknownError key; an exception becomes its ToString text,
            // which includes its type and stack trace.
            string errorMessage = "ErrorMessage.UnknownError";

            if (error != null)
                errorMessage = error.ToString();

            return errorMessage;
        }

        public SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment = "")
        {
            // Reload when asked or on first use; otherwise the cached object is reused as it is.
            if (clearCache || cachedSharedUsersList == null)
            {
                var defaultValue = new SharedLoginUsersList(Array.Empty<SharedLoginUser>(), Array.Empty<SharedLoginUser>());
                string json = sharedLoginStorage.GetUsersListJson();

                // With no stored JSON, two empty lists are cached and returned.
                if (string.IsNullOrEmpty(json))
                {
                    cachedSharedUsersList = defaultValue;
                    return cachedSharedUsersList;
                }
                
                // initializes to defaults
                SharedLoginUsersList users = defaultValue;
                
                try
                {
                    users = JsonUtility.FromJson<SharedLoginUsersList>(json);
                    // Arrays missing from the JSON come back null and are replaced with empty
                    // ones.
                    users.users ??= Array.Empty<SharedLoginUser>();
                    users.stubUsers ??= Array.Empty<SharedLoginUser>();
                    
                    // remove any login with empty device secret
                    users.users = users.users.Where(x => !String.IsNullOrEmpty(x.oauth.device_secret)).ToArray();
                    users.stubUsers = users.stubUsers.Where(x => !String.IsNullOrEmpty(x.oauth.device_secret)).ToArray();
                }
                catch (Exception e)
                {
                    // Only ArgumentException is treated as a parse failure that wipes storage;
                    // users then stays the empty default.
                    if (e is ArgumentException)
                    {
                        // parsing failed
                        Debug.LogException(new Exception("failed to parse use sharedLoginUsersList"));
                        ClearSharedKeystore();
                    }
                }
                // Falls back to empty lists when parsing produced no users array.
                cachedSharedUsersList = users?.users != null ? users : new SharedLoginUsersList(Array.Empty<SharedLoginUser>(), Array.Empty<SharedLoginUser>());
            }
            
            // Filtering builds a new list and leaves the cache unfiltered; for example, cached
            // users a (prod) and b (dev) with environment prod return only a. An empty environment
            // returns the cache itself.
            if (!string.IsNullOrEmpty(backendEnvironment))
            {
                return new SharedLoginUsersList(cachedSharedUsersList.users.Where(user => user.environment == backendEnvironment).ToArray(), cachedSharedUsersList.stubUsers.Where(user => user.environment == backendEnvironment).ToArray());
            }
            
            return cachedSharedUsersList;
        }

        /// <summary>
        /// Edits the given object in place and returns it; when passed the cached instance, this
        /// also updates the cache.
        /// </summary>
        SharedLoginUsersList RemoveUserIdFromLists(SharedLoginUsersList allUsers, string uuid)
        {
            allUsers.users = RemoveUserIdFromList(allUsers.users.ToList(), uuid);
            allUsers.stubUsers = RemoveUserIdFromList(allUsers.stubUsers.ToList(), uuid);

            return allUsers;
        }
        
        SharedLoginUser[] RemoveUserIdFromList(List<SharedLoginUser> list, string uuid)
        {
            // remove userid if it already exists
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited, and every
                // match is removed; for example, uuids x, y, x with x removed leave y.
                if (list[i].uuid == uuid)
                {
                    list.RemoveAt(i);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// NOTE keep as is, the user is 'removed' and then added again
        /// 
        /// Get all users from shared keystore
        /// Remove added user if it already exists
        /// Add to beginning of correct list
        /// Write all users to shared keystore
        /// </summary>
        /// <param name="userToAdd"></param>
        /// <param name="skipValidation"></param>
        public void AddUserToSharedKeystore(SharedLoginUser userToAdd, bool skipValidation = false)
        {
            Debug.Log("AddUserToSharedKeystore  userToAdd.uuid:" + userToAdd.uuid + "   userToAdd.username:" + userToAdd.username);
            // A failed validation returns silently and leaves the keystore untouched;
            // skipValidation bypasses the check.
            if (!skipValidation)
            {
                try
                {
                    userToAdd.ValidateSharedLoginUser();
                }
                catch (UnityEngine.Assertions.AssertionException)
                {
                    return;
                }
            }
            
            
            // Forces a reload from storage; the returned object is the cache, so the changes below
            // are also visible to later cached reads.
            var allUsers = GetUsersFromSharedKeystore(true);
            allUsers = RemoveUserIdFromLists(allUsers, userToAdd.uuid);
            // Example: with stored users a, b and a non-stub b added again, removal leaves a and
            // insertion at the front gives b, a.
            List<SharedLoginUser> usersList = allUsers.users.ToList();
            List<SharedLoginUser> stubUsersList = allUsers.stubUsers.ToList();
            
            // add at beginning of list
            if(userToAdd.IsStubUser())
            {
                stubUsersList.Insert(0, userToAdd);   
            }
            else
            {
                usersList.Insert(0, userToAdd);    
            }

            allUsers.users = usersList.ToArray();
            allUsers.stubUsers = stubUsersList.ToArray();
            
            SaveUsersToSharedKeystore(allUsers);
        }
        
        public void RemoveUserFromSharedKeystore(string uuid)
        {
            var allUsers = GetUsersFromSharedKeystore(true);
            // may be a user or a stubuser but not sure what, so search through both lists and remove user
            allUsers = RemoveUserIdFromLists(allUsers, uuid);

            // Writes back even when no entry matched.
            SaveUsersToSharedKeystore(allUsers);
        }

        private void SaveUsersToSharedKeystore(SharedLoginUsersList allUsers)
        {
            // Serialized with Newtonsoft.Json, while reading goes through Unity's JsonUtility, so
            // the field names must suit both.
            string json = JsonConvert.SerializeObject(allUsers);
            LogSplitUtility.Log("SaveUsersToSharedKeystore: users:" + allUsers.users?.Length + " stubUsers:" + allUsers.stubUsers?.Length, Debug.Log);
            // save to shared keystore
            sharedLoginStorage.SetUsersListJson(json);
        }

        /// <summary>
        /// Writes empty users and stubUsers lists to storage; cachedSharedUsersList is left as it
        /// is until the next read with clearCache.
        /// </summary>
        public void ClearSharedKeystore()
        {
            Debug.Log("ClearSharedKeystore");
            SharedLoginUsersList usersList = new SharedLoginUsersList(Array.Empty<SharedLoginUser>(), Array.Empty<SharedLoginUser>());
            var json = JsonUtility.ToJson(usersList);
            sharedLoginStorage.SetUsersListJson(json);
        }
    }

    /// <summary>
    /// Thrown when logout cannot finish, either because a pre-logout sync failed or because the
    /// revoke returned false.
    /// </summary>
    public class LoginAccessException : Exception
    {
        public LoginAccessException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
