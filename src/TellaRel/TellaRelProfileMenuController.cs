/*
 * Runs the in-game profile menu: on start it logs reaching the parent gate and sends the user
 * through it, with the second callback returning to the game. After the gate, a logged-in non-stub
 * user gets the profile screen; anyone else is sent to the login menu with the signup-or-skip
 * dialog. A successful login opens the profile menu and a skipped or failed one returns to the
 * game. When the profile screen completes, logging out leads to the intro and any other outcome to
 * the game.
 */
using Cysharp.Threading.Tasks;
using TellaRel.GameProfiles;
using Ralvania.Profiles;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class TellaRelProfileMenuController : MonoBehaviour
    {
        private TellaRelManager manager;

        [SerializeField]
        protected ScreenController loadingScreen;

        [SerializeField]
        protected ScreenController gameProfileScreen;

        protected void Start()
        {
            manager = TellaRelManager.Instance;
            
            manager.Analytics.LogEvent("Reach In-game Parent Gate Screen");
            manager.GoTroughParentGate(AfterParentGate, () => manager.GoToGame());
        }

        private void AfterParentGate()
        {
            Debug.Log("AfterParentGate");
            // Stub users are treated like signed-out users and must log in before seeing profiles.
            if (manager.IsUserLoggedIn && !manager.Session.Data.IsStubUser)
            {
                LaunchProfileMenu().Forget();
            }
            else
            {
                manager.GoToTellaRelLoginMenu(
                    showSignupOrSkipDialog: true,
                    skipSharedLogin: false,
                    skipWebLogin: false,
                    onLoginSuccess: OnLoginSuccess,
                    onLoginFailed: OnLoginSkipped).Forget();
            }
        }
        
        protected async UniTask LaunchProfileMenu()
        {
            manager.Analytics.LogEvent("Reach Profile Screen");

            Debug.Log("LaunchProfileMenu");
            // ToUniTask(true) takes the screen's first emitted value as its completion.
            var completion = (ProfileScreenCompletion)await gameProfileScreen.Launch(manager).ToUniTask(true);

            if (completion.DidLogOut)
            {
                manager.GoToTellaRelIntro();
            }
            else
            {
                manager.GoToGame();
            }
        }

        private void OnLoginSuccess()
        {
            Debug.Log("TellaRelProfileMenuController.OnLoginSuccess");
            manager.GoToProfileMenu();
        }
        
        private void OnLoginSkipped()
        {
            Debug.Log("TellaRelProfileMenuController.OnLoginSkipped");
            manager.GoToGame();
        }
    }
}
