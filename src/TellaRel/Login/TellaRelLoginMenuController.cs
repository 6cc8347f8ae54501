/*
 * Runs the login flow that Initialize starts. Unless SkipSharedLogin is set it first offers the
 * shared login screen, and unless SkipWebLogin is set it then falls back to the web login screen
 * behind the manager's parent gate. Success requires LoggedIn and a session user that is not a
 * stub; a pending student pass redemption is resumed instead of completing the loading screen and
 * calling OnLoginSuccessCallback. Apart from setting both skip flags, which throws, every other
 * outcome, including exceptions from either screen, ends in OnLoginFailedCallback.
 */
using System;
using Cysharp.Threading.Tasks;
using TellaRel.Login;
using TellaRel.Service;
using Ralvania.Profiles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TellaRel.Login{
    public class TellaRelLoginMenuController : MonoBehaviour
    {
        /// <summary>
        /// These public fields are NonSerialized, so they are not kept with the scene and must be
        /// set in code before Initialize runs.
        /// </summary>
        [NonSerialized] public bool ShowLoginSignupOrSkipDialog;
        [NonSerialized] public bool SkipSharedLogin;
        [NonSerialized] public bool SkipWebLogin;

        [NonSerialized] public Action OnLoginSuccessCallback;
        [NonSerialized] public Action OnLoginFailedCallback;

        [SerializeField] ScreenController loadingScreen;
        [SerializeField] ScreenController loginScreen;
        [SerializeField] SharedLoginScreenViewController sharedLoginScreen;

         TellaRelManager manager;

        public void Initialize()
        {
            Debug.Log("TellaRelLoginMenuController loaded");
            manager = TellaRelManager.Instance;
            // This only logs. Execution continues to GoToLogin even with a null manager.
            if(Application.isEditor && manager == null)
            {
                Debug.LogError("you are probably trying to run the TellaRelGameMenu scene directly, which won't work. Run the TellaRelIntro scene and get to the game to test this scene");
            }
            GoToLogin();
        }

        void GoToLogin()
        {
            Debug.Log("TellaRelLoginMenuController.GoToLogin");

            if(!SkipSharedLogin)
            {
                // Forget starts the async flow without waiting for it, so Initialize returns
                // before the shared screen finishes.
                LaunchSharedLoginScreen().Forget();
            }
            else if(!SkipWebLogin)
            {
                GoToWebLoginParentGate();
            }
            else
            {
                throw new ArgumentException("Cannot skip shared login and web login!");
            }
        }

        async UniTask LaunchSharedLoginScreen()
        {
            manager.Analytics.LogEvent("Reach SharedLogin Screen");
            Debug.Log("Reach SharedLogin Screen");
            loadingScreen.Launch(manager);

            var launchData = new SharedLoginScreenLaunchData(skipLogin: false );

            try {
                // useFirstValue takes the first value the screen emits. If that value is not a
                // SharedLoginScreenCompletion, the cast throws and the catch below treats it like
                // an unsuccessful shared login.
                var sharedLoginResult = (SharedLoginScreenCompletion)await sharedLoginScreen.Launch(manager, launchData).ToUniTask(useFirstValue: true);
                Debug.Log($"Shared Login complete CompletedBySelectingUser: {sharedLoginResult.CompletedBySelectingUser} LoggedIn: {manager.LoginAccessController.LoggedIn} IsStubUser: {manager.Session.Data.IsStubUser} SkipWebLogin: {SkipWebLogin}");
                //  If shared login was completed as first option, if is logged in and this user is not a stub.
                if(sharedLoginResult.CompletedBySelectingUser && manager.LoginAccessController.LoggedIn && manager.Session.Data.IsStubUser == false)
                {
                    OnLoginSuccess();
                }
                else if(!SkipWebLogin)
                {
                    //  Go to web login
                    GoToWebLoginParentGate();
                }
                else
                {
                    // Reached when the shared screen gave no logged-in, non-stub user chosen by
                    // selection and web login is disabled.
                    Debug.Log("Login skipped.");
                    OnLoginFailed();
                }
            } catch(Exception e)
            {
                // Any exception from launching or awaiting the shared screen takes the same route
                // as an unsuccessful result.
                Debug.LogException(e);
                if(!SkipWebLogin)
                {
                    //  Go to web login
                    GoToWebLoginParentGate();
                }
                else
                {
                    OnLoginFailed();
                }
            }
        }

        void GoToWebLoginParentGate()
        {
            //  Complete current control so that the parent gate is shown even after back dialog has been closed!
            loadingScreen.Complete();
            // The parent gate decides the next step. Passing it launches the web login screen, and
            // failing it ends the flow through OnLoginFailed.
            manager.GoTroughParentGate(() => LaunchWebLoginScreen().Forget(), OnLoginFailed);
        }
        
        async UniTask LaunchWebLoginScreen()
        {
            manager.Analytics.LogEvent("Reach Login Screen");
            Debug.Log("Reach Login Screen");
            loadingScreen.Launch(manager);

            try {
                // Both variants pass skipLogin: true. ShowLoginSignupOrSkipDialog only switches
                // the action to ChooseSignupLoginOrSkip.
                var launchData = new LoginScreenLaunchData(action: LoginScreenLaunchData.Actions.Login, skipLogin: true);

                if(ShowLoginSignupOrSkipDialog)
                {
                    launchData = new LoginScreenLaunchData(action: LoginScreenLaunchData.Actions.ChooseSignupLoginOrSkip, skipLogin: true);
                }

                await loginScreen.Launch (manager, launchData).ToUniTask(useFirstValue: true);
                // The value the screen emits is ignored. LoginComplete checks the controller and
                // session again to decide the outcome.
                LoginComplete();
            } catch(Exception e)
            {
                Debug.LogException(e);
                OnLoginFailed();
            }
        }

        void LoginComplete()
        {
            Debug.Log($"Login complete, manager.Session.Data.accessType:{manager.Session.Data.accessType} , isLoggedIn:{manager.LoginAccessController.LoggedIn}");
            // A stub user counts as a failure even when LoggedIn is true.
            if(manager.LoginAccessController.LoggedIn && !manager.Session.Data.IsStubUser)
            {
                OnLoginSuccess();
                return;
            }
            OnLoginFailed();
        }


        void OnLoginSuccess()
        {
            Debug.Log("TellaRelLoginMenuController.OnLoginSuccess");

            //  If redeeming is pending, continue with redeeming.
            if(manager.StudentPassController.RedeemingIsPending)
            {
                // On this path the loading screen is not completed and OnLoginSuccessCallback is
                // not called, because the student pass flow takes over.
                manager.StudentPassController.OnStudentPassEnrollDeepLinkMatched();
                return;
            }
            loadingScreen.Complete();
            this.OnLoginSuccessCallback?.Invoke();
        }

        void OnLoginFailed()
        {
            Debug.Log("TellaRelLoginMenuController.OnLoginFailed");
            // The loading screen is completed again even if GoToWebLoginParentGate already
            // completed it, as happens when the parent gate fails.
            loadingScreen.Complete();
            this.OnLoginFailedCallback?.Invoke();
        }      
    }
}
