/*
 * Central app component that holds internally assigned services and routes the app between scenes,
 * dialogs and analytics. Initialize must run after those services are assigned: it brings up
 * gaming services and localization, loads the login session, logs open and close events and
 * handles the launch deep link. Most navigation methods run their work inside SceneTransitioner,
 * ending or tearing down the current profile session or syncing the profile before loading a
 * scene. Popup helpers turn dialog answers into analytics events and follow-up navigation. A
 * parent-gate flag is shared between GoToGame and GoTroughParentGate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DragonBox.Analytics;
using Ralvania.CloudStorage;
using TellaRel.Backend;
using TellaRel.DeepLink;
using TellaRel.Events;
using TellaRel.Localization;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Unity.Services.Core;
using Unity.Services.Core.Environments;

namespace TellaRel
{
    public class TellaRelManager : MonoBehaviour, ILocalizationProvider
    {
        public static TellaRelManager Instance { get; internal set; }

        [SerializeField] private DragonBox.Views.Spinners.SpinnerView spinnerView = null;
        [SerializeField] private UserDialogManager userDialogManager = null;

        /// <summary>
        /// Disposed in OnDestroy in list order; null entries are skipped.
        /// </summary>
        public List<IDisposable> Disposables { get; } = new List<IDisposable>();

        public bool Initialized { get; private set; }
        public TellaRelProductSettings Settings { get; internal set; }

        /// <summary>
        /// Forwards to Settings, so both the getter and the setter need Settings assigned first.
        /// </summary>
        public BackendSettings BackendSettings
        {
            get { return Settings.BackendSettings; }
            internal set { Settings.BackendSettings = value; }
        }

        public Session Session { get; internal set; }
        public IAnalytics Analytics { get; internal set; }
        public PurchasingManager PurchasingManager { get; internal set; }
        public ISyncProfileManager ProfileManager { get; internal set; }
        public IProfileSessionManager ProfileSessionManager { get; internal set; }

        public IFactory<IProfile, IProfileStateManager>
            ProfileStateManagerFactory { get; internal set; }

        public ProfileSynchronizerManager ProfileSynchronizerManager { get; internal set; }

        public RalvaniaEventManager RalvaniaEventManager { get; internal set; }
        public DeepLinkManager DeepLinkManager { get; internal set; }
        public StudentPassController StudentPassController { get; internal set; }
        public ITellaRelService Service { get; internal set; }
        public ILoginAccessController LoginAccessController { get; internal set; }
        public LoginService LoginService { get; internal set; }
        public AccessService AccessService { get; internal set; }
        public IInternetReachabilityProvider InternetReachabilityProvider { get; internal set; }
        public InternetGate InternetGate { get; internal set; }
        public SlackMessageSender SlackMessageSender { get; internal set; }
        public string ReferrerApp { get; private set; }
        public UserDialogManager UserDialogManager => userDialogManager;
        public bool IsInternetReachable => InternetReachabilityProvider.IsInternetReachable;

        /// <summary>
        /// Requires both a valid session and current reachability, so going offline makes a
        /// logged-in user count as logged out, which also disables profile sync.
        /// </summary>
        public bool IsUserLoggedIn =>
            LoginAccessController.LoggedInAndSessionValid() &&
            IsInternetReachable;

        public DragonBox.Views.Spinners.SpinnerView Spinner => spinnerView;

        public Func<ICloudStorageService> ResolveCloudStorageService { get; internal set; }

        internal LocalizationProvider LocalizationProvider { get; set; }


        /// <summary>
        /// Initialized is set only as the last step, so it stays false if any earlier step throws,
        /// including the missing-settings check.
        /// </summary>
        public async UniTask Initialize()
        {
            if (!Settings)
                throw new Exception("No settings found with resource path TellaRelProductSettings");
            // Gaming services and localization are awaited in sequence before the session is
            // loaded. Session.Data is read only after LoadSession has run.
            await InitializeUnityGamingServices();
            await LocalizationProvider.Initialize();
            LoginAccessController.LoadSession();

            Analytics.LogEvent("Open App", new Dictionary<string, object>
            {
                { "app_name", Settings.RalvaniaAppName },
                { "app_version", Application.version },
                { "session_count", Session.Data.sessionCount }
            });

            // The handler removes itself on first invocation, so "Start Game" is logged once per
            // manager lifetime rather than on every GoToGame.
            onGoToGame += onGoToGameOnOnce;

            ReferrerApp = AppInfoUtility.ExtractLaunchParameter(DeepLinkParameters.ReferrerApp);

            // The lambda reads Session.Data at quit time, so the logged session count is the value
            // current when the app closes.
            Application.quitting += () =>
                Analytics.LogEvent("Close App", new Dictionary<string, object>
                {
                    { "app_name", Settings.RalvaniaAppName },
                    { "app_version", Application.version },
                    { "session_count", Session.Data.sessionCount }
                });

            HandleDeeplinkLaunchUrl();
            Initialized = true;
        }

        private async UniTask InitializeUnityGamingServices()
        {
            await UnityServices.InitializeAsync(new InitializationOptions().SetEnvironmentName("production"));
        }

        private void HandleDeeplinkLaunchUrl()
        {
            DeepLinkManager.HandleLaunchUrl();

            var url = Application.absoluteURL;

            // The enrollment link is tried first; the launch-link parser runs only when the URL is
            // not an enrollment link.
            if (!StudentPassController.TryParseStudentPassEnrollDeepLink(url))
            {
                StudentPassController.TryParseStudentPassLaunchDeepLink(url);
            }
        }

        private event Action onGoToGame;

        private void onGoToGameOnOnce()
        {
            onGoToGame -= onGoToGameOnOnce;
            Analytics.SetUserProperty("access_type", Session.Data.accessType.ToString());
            Analytics.LogEvent("Start Game", new Dictionary<string, object>
            {
                { "session_count", Session.Data.sessionCount },
                { "access_type", Session.Data.accessType }
            });
        }

        public string LocalizeText(string key, params object[] args)
        {
            return LocalizationProvider.LocalizeText(key, args);
        }

        public void GoToTellaRelIntro()
        {
            Debug.Log("GoToTellaRelIntro");
            SceneTransitioner.Start(async (token, progress) =>
            {
                await SceneManager.LoadSceneAsync("TellaRelIntro").ToUniTask();
            });
        }

        public void GoToProfileMenu()
        {
            Debug.Log("GoToProfileMenu");
            SceneTransitioner.Start(async (token, progress) =>
            {
                // Ends the running profile session before the menu loads. It prefers the profile
                // manager's current profile and falls back to the session's own profile.
                if (ProfileSessionManager.GetCurrent() != null)
                {
                    await ProfileSessionManager.Quit(
                        ProfileManager.Current ?? ProfileSessionManager.GetCurrent().Profile
                    );
                }

                await SceneManager.LoadSceneAsync("TellaRelGameMenu").ToUniTask();
            });
        }

        public async UniTask GoToTellaRelLoginMenu(
            bool showSignupOrSkipDialog, bool skipSharedLogin, bool skipWebLogin,
            Action onLoginSuccess, Action onLoginFailed
        )
        {
            Debug.Log("GoToTellaRelLoginMenu");
            // The completion source signals when the scene has finished loading inside the
            // transition. The menu controller is looked up only after that, and all its options
            // and callbacks are set before its Initialize call.
            var task = new UniTaskCompletionSource();
            SceneTransitioner.Start(async (token, progress) =>
            {
                await SceneManager.LoadSceneAsync("TellaRelLoginMenu").ToUniTask();
                task.TrySetResult();
            });
            await task.Task;

            var menu = Object.FindObjectOfType<TellaRelLoginMenuController>();
            menu.ShowLoginSignupOrSkipDialog = showSignupOrSkipDialog;
            menu.SkipSharedLogin = skipSharedLogin;
            menu.SkipWebLogin = skipWebLogin;
            menu.OnLoginSuccessCallback = onLoginSuccess;
            menu.OnLoginFailedCallback = onLoginFailed;
            menu.Initialize();
        }

        public void GoToSubscriptionMenu()
        {
            Debug.Log("GoToSubscriptionMenu");
            SceneTransitioner.Start(async (token, progress) =>
            {
                var current = ProfileSessionManager.GetCurrent();
                if (current != null)
                {
                    // Tears down any running profile session before the subscription scene
                    // replaces the current one.
                    await current.TearDown();
                }

                await SceneManager.LoadSceneAsync("TellaRelSubscriptionMenu").ToUniTask();
            });
        }

        public void GoToStudentPassMenu()
        {
            Debug.Log("GoToStudentPassMenu");
            // Loaded additively on top of the current scene, with no transition and without
            // awaiting the load.
            SceneManager.LoadSceneAsync("RalvaniaStudentPassMenu", LoadSceneMode.Additive);
        }

        public IObservable<bool> ShowLockedForTrialPopup()
        {
            // "Shown" is logged when this method is called, even if the returned observable is
            // never subscribed. The popup itself and the Buy or Dismiss events happen once per
            // subscription.
            Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object>
            {
                { "Shown", true }
            });
            
            return Observable.Create<bool>(o => userDialogManager.RequestCancellableAlert(
                    LocalizeText("locked_for_trial_popup_message"),
                    LocalizeText("locked_for_trial_popup_buy")
                ).Subscribe(popupResult =>
                    {
                        // A true answer means Buy, which logs the click and opens the subscription
                        // menu. Either way the answer is passed on to the subscriber.
                        if (popupResult)
                        {
                            Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object>
                            {
                                { "Click Buy", true }
                            });
                            
                            GoToSubscriptionMenu();
                        }
                        else
                        {
                            Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object>
                            {
                                { "Click Dismiss", true }
                            });
                        }

                        o.OnNext(popupResult);
                    },
                    o.OnError
                )
            );
        }

        public void ShowFreeplayInfoPopup(Action actionBuy = null, Action actionPlayForFree = null)
        {
            userDialogManager.RequestChoice(
                    null,
                    LocalizeText("cancel_payment_popup_message"),
                    LocalizeText("cancel_payment_popup_buy"),
                    LocalizeText("cancel_payment_popup_continue_trial")
                )
                .Subscribe((popupResult)
                    => {
                    // A true answer means Buy. With no actionBuy given, Buy falls back to the
                    // subscription menu; a false answer runs actionPlayForFree if one is set. The
                    // subscription is tied to this component's lifetime.
                    if (popupResult)
                    {
                        if (actionBuy == null)
                        {
                            GoToSubscriptionMenu();
                        }
                        else
                        {
                            actionBuy.Invoke();
                        }
                    }
                    else
                    {
                        actionPlayForFree?.Invoke();
                    }
                }).AddTo(this);
        }

        public void GoToQuickGameMenu()
        {
            Debug.Log("GoToQuickGameMenu");
            SceneManager.LoadSceneAsync("TellaRelQuickGameMenu", LoadSceneMode.Additive);
        }

        public void GoToAppsHubMenu()
        {
            Debug.Log("GoToAppsHubMenu");
            // Orientation is locked to landscape before the transition starts, so the hub scene
            // loads in landscape.
            DisablePortraitOrientation();
            SceneTransitioner.Start(async (token, progress) =>
            {
                // The sync result is discarded; a failed or skipped sync still loads the hub.
                await SynchronizeProfileIfNecessary(ProfileManager.Current, token);
                await SceneManager.LoadSceneAsync("TellaRelAppsHub").ToUniTask();
            });
        }

        public void GoToGame()
        {
            Debug.Log($"GoToGame accessType:{Session.Data.accessType}  userId:{Session.Data.userId}");
            Analytics.SetUserProperty("is_stub_user", Session.Data.IsStubUser);
            onGoToGame?.Invoke();

            if (Settings.OrientationSettings.ForceOrientationOnIntroFlowComplete)
            {
                Settings.OrientationSettings.Apply();
            }

            // With no selected profile, a fresh Profile stands in. A non-stub user whose profile
            // id is one of the two listed ids is sent to the profile menu instead of the game.
            var selectedUser = ProfileManager.Current ?? new Profile();

            var temporaryUser = selectedUser.Id == "default_k_family_user" || selectedUser.Id == "auto";

            if (!Session.Data.IsStubUser && temporaryUser)
            {
                GoToProfileMenu();
                return;
            }

            Debug.Log("GoToGameStartProfile profile.Id:" + selectedUser.Id);
            // Clears the remembered parent approval, so the parent gate asks again after a new
            // game start.
            parentAccessGranted = false;

            SceneTransitioner.Start(async (token, progress) =>
            {
                // The profile is re-read when the transition runs. Sync receives
                // ProfileManager.Current, which may be null; in that case sync is skipped while a
                // fresh Profile is still started.
                var profile = ProfileManager.Current ?? new Profile();

                await SynchronizeProfileIfNecessary(ProfileManager.Current, token);
                new TellaRel.Runtime.Profiles.ProfileAutoStateTransferor(ProfileStateManagerFactory)
                    .TryAutoStateTransfer(profile);
                await ProfileSessionManager.Start(profile);
            });
        }

        /// <summary>
        /// Always returns the profile it was given. It skips sync when the user is offline or
        /// logged out, or when the profile is null. Cancellation is suppressed, and any other
        /// exception is only logged so the caller goes on.
        /// </summary>
        private async UniTask<IProfile> SynchronizeProfileIfNecessary(IProfile profile,
            CancellationToken cancellationToken)
        {
            if (!IsUserLoggedIn) return profile;
            if (profile == null) return profile;

            try
            {
                await ProfileManager
                    .Synchronize(profile, cancellationToken)
                    .SuppressCancellationThrow();
            }
            catch (Exception e)
            {
                Debug.Log($"Impossible to synchronize, start anyways {profile}. Exception: {e.Message}");
            }

            return profile;
        }

        public void GoToGameOrAppsHub()
        {
            // Example: with sessionCount 5 and SessionsBeforeShowingAppsHub 3, no referrer app,
            // the hub flag on and a non-StudentPass access type, the hub opens. With sessionCount
            // 3 the strict comparison fails and the game starts.
            if (
                string.IsNullOrEmpty(ReferrerApp)
                && Settings.ShowAppsHubAtStart
                && Session.Data.sessionCount > Settings.SessionsBeforeShowingAppsHub
                && Session.Data.accessType != SessionData.AccessType.StudentPass
            )
            {
                GoToAppsHubMenu();
                return;
            }

            GoToGame();
        }

        public static void AllowPortraitOrientation()
        {
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortrait = true;
            Screen.autorotateToPortraitUpsideDown = true;
            Screen.orientation = ScreenOrientation.AutoRotation;
        }

        public static void DisablePortraitOrientation()
        {
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;

            // Only a current portrait orientation is forced to LandscapeLeft. AutoRotation or a
            // landscape value stays as it is, now limited to the landscape rotations.
            if (Screen.orientation == ScreenOrientation.Portrait ||
                Screen.orientation == ScreenOrientation.PortraitUpsideDown)
            {
                Screen.orientation = ScreenOrientation.LandscapeLeft;
            }
        }

        private void OnDestroy()
        {
            foreach (var disposable in Disposables)
            {
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Set after a successful parent gate and cleared by GoToGame, so approval lasts until the
        /// next game start.
        /// </summary>
        private bool parentAccessGranted;

        public void GoTroughParentGate(Action actionOnAgeVerified, Action actionOnClose,
            bool showCloseButton = true)
        {
            // The gate is skipped when access was already granted, for StudentPass sessions, or
            // while a student pass redemption is pending. A null Session or Data does not cause a
            // skip.
            if (parentAccessGranted || Session?.Data?.accessType == SessionData.AccessType.StudentPass ||
                StudentPassController.RedeemingIsPending)
            {
                actionOnAgeVerified?.Invoke();
                return;
            }

            Analytics.LogEvent("Reach Parent Gate Screen");

            var dialog = showCloseButton
                ? UserDialogManager.RequestCancellableParentsGateDialog()
                : UserDialogManager.RequestParentsGateDialog();

            dialog.Subscribe(result =>
            {
                // Only Success grants access and is remembered. Every other result, including a
                // cancel, runs actionOnClose.
                if (result == ParentsGateDialogResult.Success)
                {
                    parentAccessGranted = true;
                    actionOnAgeVerified?.Invoke();
                }
                else
                {
                    actionOnClose?.Invoke();
                }
            }).AddTo(this);
        }

        public Action StudentPassMenuClosed;
    }
}
