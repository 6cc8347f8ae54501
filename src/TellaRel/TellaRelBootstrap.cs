/*
 * Wires the app's services into the TellaRelManager during Awake and then starts its
 * initialization. Only the first copy does this: it becomes TellaRelManager.Instance and is kept
 * across scene loads. Objects are made in dependency order. The LoginAccessControllerProxy stands
 * in front of the real LoginAccessController and is what the manager, the access service and the
 * backend receive.
 */
using Cysharp.Threading.Tasks;
using DragonBox.Analytics;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using TellaRel.DeepLink;
using TellaRel.Localization;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using VALROVIA.TorbeRia;

namespace TellaRel
{
    /// <summary>
    /// Sits beside TellaRelManager in the TellaRelIntro scene and assigns the manager's services
    /// before Initialize runs. The manager lives across scenes, so a later load of the intro scene
    /// removes its own copy.
    /// </summary>
    [RequireComponent(typeof(TellaRelManager))]
    public class TellaRelBootstrap : MonoBehaviour
    {
        private const string settingsResourcePath = "TellaRelProductSettings";

        private void Awake()
        {
            // A later copy destroys its whole GameObject, manager and children included, and
            // returns before assigning anything.
            if (TellaRelManager.Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            var manager = GetComponent<TellaRelManager>();
            TellaRelManager.Instance = manager;
            // Keeps this object and its children, such as the spinner and dialogs, alive across
            // scene loads.
            DontDestroyOnLoad(gameObject);

            // Resources.Load gives null when no asset of that type is at the path, and
            // AccessService receives this value as given.
            manager.Settings = Resources.Load<TellaRelProductSettings>(settingsResourcePath);
            var session = new Session();
            manager.Session = session;
            manager.Analytics = new LogAnalytics();

            // Both keep their data under Application.persistentDataPath.
            var profileManager = new SyncProfileManager(Application.persistentDataPath);
            var profileStateManagerFactory = new ProfileStateManagerFactory(Application.persistentDataPath);
            manager.ProfileManager = profileManager;
            manager.ProfileSessionManager = new ProfileSessionManager();
            manager.ProfileStateManagerFactory = profileStateManagerFactory;
            manager.ProfileSynchronizerManager = new ProfileSynchronizerManager();

            var loginAccessController = new LoginAccessControllerProxy();
            // The backend subscribes to the proxy as its authenticator provider before the proxy
            // gets its implementation.
            var service = new TellaRelServiceBackend(manager.BackendSettings, loginAccessController);
            // The editor gets a stub storage; other platforms get the real shared login storage.
            ISharedLoginStorage sharedLoginStorage = Application.isEditor
                ? new SharedLoginStorageStub("")
                : new SharedLoginStorage();
            var implementation = new LoginAccessController(
                new OAuthRxManager(manager.BackendSettings.OAuthSettings),
                sharedLoginStorage,
                profileManager,
                session,
                profileStateManagerFactory);
            loginAccessController.LoginAccessControllerImplementation = implementation;
            loginAccessController.AuthenticatorProvider = implementation;
            // Added to the manager's Disposables list, as the internet gate is below.
            manager.Disposables.Add(loginAccessController);

            manager.Service = service;
            manager.LoginAccessController = loginAccessController;
            manager.PurchasingManager = new PurchasingManager(service);
            manager.DeepLinkManager = new DeepLinkManager(manager);
            manager.StudentPassController = new StudentPassController(manager);
            manager.InternetReachabilityProvider = new InternetReachabilityProvider();
            manager.LoginService = new LoginService(manager);
            // Built after PurchasingManager and InternetReachabilityProvider are set, since it
            // takes both.
            manager.AccessService = new AccessService(loginAccessController, session, manager.Settings,
                manager.PurchasingManager, manager.Analytics, manager.InternetReachabilityProvider);
            manager.InternetGate = new InternetGate(manager);
            manager.Disposables.Add(manager.InternetGate);
            manager.LocalizationProvider = new LocalizationProvider();

            // Started last, once every service is set; Forget means Awake does not wait for it.
            manager.Initialize().Forget();
        }
    }
}
