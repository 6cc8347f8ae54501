/*
 * Signs a user in by one of three routes: creating a new stub account, exchanging a shared-login
 * user's id token and device secret for a token, or accepting a token from a browser flow. Each
 * entry point checks its preconditions, records an action and source pair for analytics, then
 * hands the token to ContinueLogin. ContinueLogin stores the token and user, loads the user's
 * data, synchronizes profiles for non-stub users, updates the shared keystore, checks game access
 * and logs the Authenticate event. Failures inside those steps go to HandleFailedLogin, which
 * resets session access, logs out, shows a retry alert and rethrows as LoginException.
 */
using TellaRel.Login;
using TellaRel.Service;
using Ralvania.Profiles.Synchronization.Utilities;
using DragonBox.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using static VALROVIA.Backend.BackendController;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TellaRel.UserDialogSystem;
using UniRx;

namespace TellaRel
{
    public class LoginService
    {
        private TellaRelManager manager;

        /// <summary>
        /// Set at the start of each public entry point and read by every analytics event logged
        /// later in the same login, including those from GetUserData, SynchronizeProfiles and
        /// HandleFailedLogin.
        /// </summary>
        private string authenticationAction;
        private string authenticationSource;

        protected IAnalytics Analytics { get { return manager.Analytics; } }

        public LoginService(TellaRelManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Precondition failures throw InvalidLoginOperationException before the try block, so they
        /// skip HandleFailedLogin and its alert. bypassLoginCheck skips only the logged-in check;
        /// internet is still required.
        /// </summary>
        public async UniTask CreateStubUser(CancellationToken cancellationToken = default, bool bypassLoginCheck = false)
        {
            Debug.Log("LoginService.CreateStubUser");

            if (!bypassLoginCheck)
            {
                if (manager.LoginAccessController.LoggedIn)
                {
                    throw new InvalidLoginOperationException("Can't create stub user if already Logged In. Please Logout first.");
                }
            }

            if (!manager.IsInternetReachable)
            {
                throw new InvalidLoginOperationException("Must have internet to Create Stub User.");
            }

            authenticationAction = "Create Account";
            authenticationSource = "Create Stub User";

            AuthorizationToken authorizationToken = null;
            try
            {
                authorizationToken = await manager.Service.CreateStubUser();
                Debug.Log("New stub user created.");
                await ContinueLogin(authorizationToken, cancellationToken);
            }
            catch (Exception e)
            {
                // The bracketed tag identifies the entry point in the alert text and the
                // Authenticate Error event.
                var errorMessage = e.Message + "   [CreateStubUser] ";
                // For web request failures the response body is parsed as a backend error so its
                // error code can be appended; a body that deserializes to null appends the web
                // error's message instead.
                if (e is UnityWebRequestException webRequestError)
                {
                    try
                    {
                        Debug.Log(webRequestError.Text);
                        var error = JsonConvert.DeserializeObject<RalvaniaBackendException>(webRequestError.Text);
                        if (error != null)
                        {
                            errorMessage += "Error #" + error.errorCode;
                        }
                        else
                        {
                            errorMessage += webRequestError.Message;
                        }
                    }
                    catch (Exception parseError)
                    {
                        // If the body cannot be parsed, the parse exception, not the request
                        // error, becomes the inner exception.
                        await HandleFailedLogin(errorMessage, parseError);
                        return;
                    }
                }
                await HandleFailedLogin(errorMessage, e);
            }
        }

        public async UniTask LoginWithSharedLoginUser(Login.SharedLoginUser sharedLoginUser, CancellationToken cancellationToken = default)
        {
            Debug.Log("LoginService.LoginWithSharedLoginUser");

            // A logged-in stub user may switch to a shared login user; only a logged-in non-stub
            // user is refused.
            if (manager.LoginAccessController.LoggedIn)
            {
                if (!manager.LoginAccessController.CurrentUserIsStubUser)
                {
                    throw new InvalidLoginOperationException("Can't Log In with Shared Login User while already Logged In with Non Stub User. Please Logout first.");
                }
            }

            if (!manager.IsInternetReachable)
            {
                throw new InvalidLoginOperationException("Must have internet to Login With Shared Login User.");
            }

            authenticationAction = "Log In";
            authenticationSource = "Shared Log In";
            
            try
            {
                // The token is obtained with the mobile OAuth client id, not with the shared
                // user's own token.
                var token = await manager.Service.SharedLoginTokenExchange(sharedLoginUser.oauth.id_token, sharedLoginUser.oauth.device_secret, manager.Settings.OauthClientIdMobile).ToUniTask();
                await ContinueLogin(token, cancellationToken);
            }
            catch (Exception e)
            {
                // Dumps the shared login user as JSON for diagnosis; a failure while serializing
                // is only logged, so it cannot replace the login error.
                try
                {
                    LogSplitUtility.Log(JsonConvert.SerializeObject(sharedLoginUser), Debug.Log);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
                
                // Unlike CreateStubUser, the alert shows a localized generic message rather than
                // the exception text.
                var errorMessage = manager.LocalizeText("generic_error_unexpected_message") + "   [LoginWithSharedLoginUser] ";
                await HandleFailedLogin(errorMessage, e);
            }
        }

        /// <summary>
        /// There is no logged-in check here; only internet reachability is required.
        /// </summary>
        public async UniTask LoginWithBrowserToken(AuthorizationToken token, CancellationToken cancellationToken = default)
        {
            Debug.Log("LoginService.LoginWithBrowserToken");

            if (!manager.IsInternetReachable)
            {
                throw new InvalidLoginOperationException("Must have internet to Login With Browser Token.");
            }

            authenticationAction = "Log In";
            authenticationSource = "Browser";

            try
            {
                await ContinueLogin(token, cancellationToken);
            }
            catch (Exception e)
            {
                var errorMessage = manager.LocalizeText("generic_error_unexpected_message") + "   [LoginWithBrowserToken] ";
                await HandleFailedLogin(errorMessage, e);
            }
        }

        /// <summary>
        /// Order matters: SetTokenAndUser runs first because GetUserData reads CurrentUserID, and
        /// the keystore entry is built from the session user data that GetUserData has just saved.
        /// </summary>
        private async UniTask ContinueLogin(AuthorizationToken token, CancellationToken cancellationToken)
        {
            token.Refresh(token);
            manager.LoginAccessController.SetTokenAndUser(token);

            await GetUserData();

            // Stub users skip profile synchronization.
            if (!manager.LoginAccessController.CurrentUserIsStubUser)
            {
                await SynchronizeProfiles(cancellationToken);
            }

            ((ILoginAccessWithSharedKeystoreController)manager.LoginAccessController).AddUserToSharedKeystore(manager.Session.Data.userData.GetSharedLoginUserFromUserData(manager.Session.Data.token, manager.Session.IdToken, manager.Session.DeviceSecret, manager.BackendSettings.BackendEnvironment.ToString()), false);

            // When a different user was signed in before, that user's keystore entry is removed:
            // previous "A" and current "B" removes "A"; an empty previous ID or the same ID
            // removes nothing.
            if (!string.IsNullOrEmpty(manager.LoginAccessController.PreviousUserID) && manager.LoginAccessController.PreviousUserID != manager.LoginAccessController.CurrentUserID)
            {
                manager.LoginAccessController.RemoveUserFromSharedKeystore(manager.LoginAccessController.PreviousUserID);
            }

            // NoAccessException is swallowed so that lacking game access still counts as a
            // successful login; any other exception reaches the caller's catch.
            try
            {
                await manager.AccessService.CheckAccessToGame();
            }
            catch (NoAccessException) { }

            // Logged only after every earlier step has succeeded.
            Analytics.LogEvent("Authenticate", new Dictionary<string, object> { { "authentication_action", authenticationAction }, { "authentication_source", authenticationSource } });
        }

        private async UniTask GetUserData()
        {
            try
            {
                var userData = await manager.Service.GetUserData(manager.LoginAccessController.CurrentUserID).ToUniTask();
                // A null result is treated as a failure, like a thrown exception.
                if (userData == null)
                {
                    throw new Exception("Get user data failed.");
                }
                // Read before userData is replaced, so it reflects the session as it was before
                // this login.
                manager.LoginAccessController.PreviousUserWasStubUser = manager.Session.Data.IsStubUser;
                manager.Session.Data.userData = userData;
                manager.Session.Save();
            }
            catch (Exception)
            {
                // The error event is logged and the exception rethrown so the entry point's catch
                // still runs HandleFailedLogin.
                Analytics.LogEvent("Authenticate GetUserData Error", new Dictionary<string, object> { { "authentication_action", authenticationAction } });
                throw;
            }
        }

        private async UniTask SynchronizeProfiles(CancellationToken cancellationToken)
        {
            Debug.Log("SynchronizeProfiles start");

            try
            {
                // One Synchronize task per profile in a list copy of the profile manager; with no
                // profiles there is nothing to check and synchronization succeeds.
                var synchronizationTasks = manager.ProfileManager.ToList().Select(p =>
                    manager.ProfileManager.Synchronize(p, cancellationToken));

                var results = await synchronizationTasks.WhenAllOrException();
                foreach (var result in results)
                {
                    // Results are checked in order and the first unsuccessful one is thrown,
                    // wrapping that profile's exception.
                    if (!result.IsSuccess)
                    {
                        throw new LoginAccessException("Some profile could not be synchronized", result.Exception);
                    }
                }
            }
            catch (Exception)
            {
                Analytics.LogEvent("Authenticate SynchronizeProfiles Error", new Dictionary<string, object> { { "authentication_action", authenticationAction } });
                throw;
            }
        }

        /// <summary>
        /// Ends by throwing LoginException in every path that reaches its end, so a caller never
        /// returns normally from it.
        /// </summary>
        private async UniTask HandleFailedLogin(string errorMessage, Exception innerException)
        {
            Debug.LogException(innerException);
            Debug.LogException(innerException?.InnerException);
            Debug.LogError("LoginService.HandleFailedLogin : " + errorMessage);

            manager.Session.Data.accessType = SessionData.AccessType.None;
            manager.Session.Data.hadAccessToGameLastTimeOnline = false;

            if (manager.LoginAccessController.LoggedIn)
            {
                await manager.LoginAccessController.Logout(forceLogout: true);
            }

            // Runs whenever an ID is present, whether or not a logout happened just above.
            if (!string.IsNullOrEmpty(manager.LoginAccessController.CurrentUserID))
            {
                manager.LoginAccessController.RemoveUserFromSharedKeystore(manager.LoginAccessController.CurrentUserID);
            }

            // Awaited, so the analytics event and the throw happen only after the user dismisses
            // the alert.
            await manager.UserDialogManager.RequestAlert(manager.LocalizeText("generic_error_unexpected_title"), errorMessage, manager.LocalizeText("retry")).ToUniTask(true);

            Analytics.LogEvent("Authenticate Error",
                new Dictionary<string, object>
                {
                    {"authentication_action", authenticationAction},
                    {
                        "authentication_source", authenticationSource
                    },
                    {"errorMessage", errorMessage},
                    {"innerException", innerException.ToString()}
                });

            throw new LoginException(errorMessage, innerException);
        }
    }
}
