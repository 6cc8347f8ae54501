using System;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Login
{
    public class LoginScreenLaunchData : ScreenLaunchData
    {
        public enum Actions
        {
            /// <summary>
            /// Opens the browser sign-in at once.
            /// </summary>
            Login,

            /// <summary>
            /// Asks first whether to sign up or log in (both in the browser) or to skip.
            /// </summary>
            ChooseSignupLoginOrSkip
        }

        public Actions Action { get; }

        /// <summary>
        /// Whether the user may leave without logging in: the choice offers to skip only then.
        /// </summary>
        public bool SkipLogin { get; }

        public LoginScreenLaunchData(Actions action, bool skipLogin)
        {
            Action = action;
            SkipLogin = skipLogin;
        }
    }

    /// <summary>
    /// Signs in through the browser and logs in with the token it brings back. It completes
    /// without a result; the caller reads the login state.
    /// </summary>
    public class LoginScreenController : ScreenController<LoginScreenView>
    {
        private IDisposable choice;

        protected override void Launch(ScreenLaunchData launchData)
        {
            var loginLaunchData = (LoginScreenLaunchData)launchData;
            Screen.UseFullscreenBrowser = Manager.BackendSettings.UseFullScreenBrowser();
            RemoveEventListeners();
            Screen.OnCancelLoginClick += OnCancel;
            Screen.OnRetryLoginClick += OnRetry;

            if (loginLaunchData.Action == LoginScreenLaunchData.Actions.ChooseSignupLoginOrSkip)
            {
                ChooseSignupLoginOrSkip(loginLaunchData.SkipLogin);
            }
            else
            {
                Screen.AttemptLogin();
                AttemptAuthenticate();
            }
        }

        private void ChooseSignupLoginOrSkip(bool skipLogin)
        {
            choice = Manager.UserDialogManager.RequestChoice(
                    Manager.LocalizeText("login"),
                    Manager.LocalizeText("login_signup_or_skip_message"),
                    Manager.LocalizeText("signup_or_login"),
                    skipLogin ? Manager.LocalizeText("skip") : null)
                .Subscribe(signupOrLogin =>
                {
                    if (signupOrLogin)
                    {
                        Screen.AttemptSignUp();
                        AttemptAuthenticate();
                    }
                    else
                    {
                        Debug.Log("LoginScreenController: login skipped");
                        Finish();
                    }
                });
        }

        private void AttemptAuthenticate()
        {
            Manager.LoginAccessController.OnSuccessfulAuthentication -= OnSuccessfulAuthentication;
            Manager.LoginAccessController.OnSuccessfulAuthentication += OnSuccessfulAuthentication;
            Manager.LoginAccessController.OnFailedAuthentication -= OnFailedAuthentication;
            Manager.LoginAccessController.OnFailedAuthentication += OnFailedAuthentication;
            Manager.LoginAccessController.AttemptAuthenticate();
        }

        private void OnSuccessfulAuthentication(AuthorizationToken token)
        {
            Screen.OnSuccessfulAuthentication();
            RemoveEventListeners();
            LoginWithToken(token).Forget();
        }

        private async UniTask LoginWithToken(AuthorizationToken token)
        {
            try
            {
                await Manager.LoginService.LoginWithBrowserToken(token);
            }
            catch (Exception e)
            {
                // The caller sees from the login state that it failed.
                Debug.LogException(e);
            }

            Finish();
        }

        private void OnFailedAuthentication(string error)
        {
            Debug.Log($"LoginScreenController.OnFailedAuthentication: {error}");
            Screen.ShowError(Manager.LocalizeText("generic_error_unexpected_message"));
        }

        private void OnRetry()
        {
            Screen.AttemptLogin();
            AttemptAuthenticate();
        }

        private void OnCancel()
        {
            Manager.LoginAccessController.CancelAttempt();
            Finish();
        }

        private void Finish()
        {
            RemoveEventListeners();
            Complete();
        }

        /// <summary>
        /// The login controller outlives this scene, so its events must not keep this screen.
        /// </summary>
        private void RemoveEventListeners()
        {
            choice?.Dispose();
            choice = null;
            Screen.OnCancelLoginClick -= OnCancel;
            Screen.OnRetryLoginClick -= OnRetry;
            if (Manager != null)
            {
                Manager.LoginAccessController.OnSuccessfulAuthentication -= OnSuccessfulAuthentication;
                Manager.LoginAccessController.OnFailedAuthentication -= OnFailedAuthentication;
            }
        }

        private void OnDestroy()
        {
            RemoveEventListeners();
        }
    }
}
