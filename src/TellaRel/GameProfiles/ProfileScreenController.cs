/*
 * Runs the profile screen. Launch subscribes to the view's clicks and fills it with the profiles.
 * A profile click makes that profile current and completes the screen. A logout click runs an
 * asynchronous logout with a user dialog and completes only if the logout succeeds. While a logout
 * runs, the loggingOut flag makes both kinds of click do nothing.
 */
using System;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using TellaRel.Runtime.Login.Utilities;
using UnityEngine;

namespace TellaRel.GameProfiles
{
    /// <summary>
    /// The result passed to Complete when the screen finishes.
    /// </summary>
    public class ProfileScreenCompletion
    {
        /// <summary>
        /// True when the user logged out; false when a profile was chosen.
        /// </summary>
        public bool DidLogOut { get; }

        public ProfileScreenCompletion(bool didLogOut)
        {
            DidLogOut = didLogOut;
        }
    }

    /// <summary>
    /// Chooses who plays, or logs the account out after the user confirms.
    /// </summary>
    public class ProfileScreenController : ScreenController<ProfileScreenView>
    {
        private bool loggingOut;

        protected override void Launch(ScreenLaunchData launchData)
        {
            // Removing first keeps a second Launch from adding the handlers twice; removing a
            // handler that was never added does nothing.
            RemoveEventListeners();
            Screen.OnProfileClick += OnProfile;
            Screen.OnLogoutClick += OnLogout;
            Screen.SetProfiles(Manager.ProfileManager);
        }

        private void OnProfile(IProfile profile)
        {
            if (loggingOut)
            {
                return;
            }

            Debug.Log("ProfileScreenController.OnProfile profile.Id:" + profile.Id);
            Manager.ProfileManager.Current = profile;
            Finish(false);
        }

        private void OnLogout()
        {
            if (!loggingOut)
            {
                Logout().Forget();
            }
        }

        private async UniTask Logout()
        {
            loggingOut = true;
            try
            {
                // The dialog allows one retry and a forced quit, and the call is cancelled when
                // this object is destroyed.
                await Manager.LoginAccessController.LogoutWithUserDialog(Manager.UserDialogManager,
                    Manager.Session.Data.userData?.user?.username,
                    allowedRetries: 1,
                    allowForceQuit: true,
                    cancellationToken: this.GetCancellationTokenOnDestroy());
                Finish(true);
            }
            catch (OperationCanceledException)
            {
                // The user kept the account; the screen stays.
                Debug.Log("ProfileScreenController: logout cancelled");
            }
            finally
            {
                // Reset on every exit, so after a cancelled logout both kinds of click work again.
                loggingOut = false;
            }
        }

        private void Finish(bool didLogOut)
        {
            // Handlers are removed before Complete, so no later click can complete the screen a
            // second time.
            RemoveEventListeners();
            Complete(new ProfileScreenCompletion(didLogOut));
        }

        private void RemoveEventListeners()
        {
            Screen.OnProfileClick -= OnProfile;
            Screen.OnLogoutClick -= OnLogout;
        }
    }
}
