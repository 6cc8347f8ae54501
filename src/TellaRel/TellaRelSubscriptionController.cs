/*
 * Shows the subscription screen on start, behind the no-connection popup when offline, and routes
 * by the destination the screen completes with. Login opens the login menu without the signup
 * dialog; LoginOrSignup sends a logged-in non-stub user straight to the game and opens the login
 * menu with the dialog for anyone else; Game goes to the game. After a successful login, paid
 * access decides between the game and the subscription menu; after a skip, HasAccessToGame decides
 * instead. Errors from the screen are logged and swallowed, leaving the scene as it is.
 */
using System;
using Cysharp.Threading.Tasks;
using TellaRel.Subscription;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class TellaRelSubscriptionController : MonoBehaviour
    {
        private TellaRelManager manager;

        [SerializeField] protected ScreenController loadingScreen;

        [SerializeField] protected ScreenController subscriptionScreen;

        protected void Start()
        {
            manager = TellaRelManager.Instance;

            if (Application.isEditor && manager == null)
                Debug.LogError(
                    "you are probably trying to run the TellaRelGameMenu scene directly, which won't work. Run the TellaRelIntro scene and get to the game to test this scene");
            
            if (manager.IsInternetReachable)
            {
                LaunchSubscriptionScreen().Forget();
            }
            else
            {
                // The popup's callback launches the screen; AddTo ties the popup's subscription to
                // this object's lifetime.
                manager.InternetGate.ShowNoConnectionPopup(() => LaunchSubscriptionScreen().Forget()).AddTo(this);
            }
        }

        private async UniTask LaunchSubscriptionScreen()
        {
            manager.Analytics.LogEvent("Reach Subscription Screen");

            Debug.Log("LaunchSubscriptionScreen");
            try
            {
                // ToUniTask(true) takes the screen's first emitted value as its completion.
                var completion =
                    (SubscriptionScreenCompletion)await subscriptionScreen.Launch(manager).ToUniTask(true);
                OnSubscriptionScreenComplete(completion);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private void OnSubscriptionScreenComplete(SubscriptionScreenCompletion completion)
        {
            Debug.Log($"{nameof(OnSubscriptionScreenComplete)} Destination: {completion.Destination}");
            // A destination not listed here navigates nowhere.
            switch (completion.Destination)
            {
                case SubscriptionScreenCompletion.Destinations.Login:
                    manager.GoToTellaRelLoginMenu(
                        showSignupOrSkipDialog: false, 
                        skipSharedLogin: false,
                        skipWebLogin: false,
                        onLoginSuccess: OnLoginSuccess, 
                        onLoginFailed: OnLoginSkipped).Forget();
                    break;
                case SubscriptionScreenCompletion.Destinations.LoginOrSignup:
                    if (manager.IsUserLoggedIn && !manager.Session.Data.IsStubUser)
                    {
                        manager.GoToGame();
                    }
                    else
                    {
                        manager.GoToTellaRelLoginMenu(
                            skipSharedLogin: false,
                            skipWebLogin: false,
                            showSignupOrSkipDialog: true, 
                            onLoginSuccess: OnLoginSuccess, 
                            onLoginFailed: OnLoginSkipped).Forget();
                    }

                    break;
                case SubscriptionScreenCompletion.Destinations.Game:
                    manager.GoToGame();
                    break;
            }
        }

        private void OnLoginSuccess()
        {
            Debug.Log($"{nameof(TellaRelSubscriptionController)} {nameof(OnLoginSuccess)} " +
                      $"{nameof(manager.AccessService.HasPaidAccessToGame)}: {manager.AccessService.HasPaidAccessToGame}");
            // Checks HasPaidAccessToGame, so a user who logs in without paid access is sent back
            // to the subscription menu.
            if (manager.AccessService.HasPaidAccessToGame)
            {
                manager.GoToGame();
            }
            else
            {
                manager.GoToSubscriptionMenu();
            }
        }
        
        private void OnLoginSkipped()
        {
            Debug.Log("TellaRelSubscriptionController.OnLoginSkipped");
            // Checks HasAccessToGame rather than HasPaidAccessToGame.
            if (manager.AccessService.HasAccessToGame)
            {
                manager.GoToGame();
            }
            else
            {
                manager.GoToSubscriptionMenu();
            }
        }
    }
}
