using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace TellaRel.Login
{
    public class SharedLoginScreenLaunchData : ScreenLaunchData
    {
        /// <summary>
        /// skipLogin is not used: this screen offers no way out without logging in; declining the
        /// account means logging in another way, which the caller decides.
        /// </summary>
        public SharedLoginScreenLaunchData(bool skipLogin)
        {
        }
    }

    public class SharedLoginScreenCompletion
    {
        /// <summary>
        /// False when there was no account to offer, the user declined it, or its login failed.
        /// </summary>
        public bool CompletedBySelectingUser { get; }

        public SharedLoginScreenCompletion(bool completedBySelectingUser)
        {
            CompletedBySelectingUser = completedBySelectingUser;
        }
    }

    /// <summary>
    /// Offers the first real account that another app of this environment saved on the device.
    /// </summary>
    public class SharedLoginScreenViewController : ScreenController<SharedLoginScreenView>
    {
        private SharedLoginUser user;

        protected override void Launch(ScreenLaunchData launchData)
        {
            var users = Manager.LoginAccessController.GetUsersFromSharedKeystore(true,
                Manager.BackendSettings.BackendEnvironment.ToString()).users;
            user = users.FirstOrDefault(x => !x.IsStubUser());
            if (user == null)
            {
                Debug.Log("SharedLoginScreenViewController: no account in shared login");
                Complete(new SharedLoginScreenCompletion(false));
                return;
            }

            Screen.OnContinueClick -= OnContinue;
            Screen.OnContinueClick += OnContinue;
            Screen.OnDontUseAccountClick -= OnDontUseAccount;
            Screen.OnDontUseAccountClick += OnDontUseAccount;
            Screen.SetUser(user.username);
        }

        private void OnContinue()
        {
            RemoveEventListeners();
            LoginWithUser().Forget();
        }

        private async UniTask LoginWithUser()
        {
            Screen.ShowSpinnerAndDisableButtons();
            try
            {
                await Manager.LoginService.LoginWithSharedLoginUser(user);
                Complete(new SharedLoginScreenCompletion(true));
            }
            catch (Exception e)
            {
                // The caller goes on to another way of logging in.
                Debug.LogException(e);
                Complete(new SharedLoginScreenCompletion(false));
            }
        }

        private void OnDontUseAccount()
        {
            RemoveEventListeners();
            Complete(new SharedLoginScreenCompletion(false));
        }

        private void RemoveEventListeners()
        {
            Screen.OnContinueClick -= OnContinue;
            Screen.OnDontUseAccountClick -= OnDontUseAccount;
        }
    }
}
