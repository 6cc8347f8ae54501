/*
 * Runs the game from start through the intro under varied settings, saved sessions, backend
 * grants, deep links and network reachability, then checks which scene, session value or log line
 * it reaches. Settings are edited as raw text, and Replace matches exact JSON fragments, so an
 * edit takes effect only if its fragment appears verbatim. Several tests restart the same Game
 * with Start, and one of them rereads game.Manager afterwards before using it. Reachability is
 * global, so each test sets it back to reachable before any step that needs the backend.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using TellaRel;
using TellaRel.Login;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using static TellaRel.SessionData;

namespace Security.Tests
{
    /// <summary>The start flow from the bootstrap and the intro: first screen, access, game start, internet gate, student pass.</summary>
    public class StartTests
    {
        /// <summary>
        /// WithFreePlay swaps this fragment in for the none value. Replace matches the text
        /// exactly, spacing included, and leaves the settings unchanged when it finds nothing.
        /// </summary>
        private const string FreePlay = "\"freeplayType\": \"freeplayWithoutIntroFlow\"";

        private static string WithFreePlay(string settings) => settings.Replace("\"freeplayType\": \"none\"", FreePlay);

        /// <summary>
        /// Signs alice in through the web flow and hands the token to LoginWithBrowserToken, which
        /// replaces the current guest; null means success.
        /// </summary>
        private static void SignInAliceInsteadOfTheGuest(Game game)
        {
            Assert.Null(game.Await(game.Manager.LoginService.LoginWithBrowserToken(game.SignInOnTheWeb())));
        }

        /// <summary>
        /// A clean device runs the intro, which makes a guest with no access and opens the
        /// subscription menu without a Game button. After a logout the intro reuses the keystore
        /// guest. A keystore guest that the backend refuses is replaced by stub_user_2 once the
        /// alert is dismissed.
        /// </summary>
        [Fact]
        public void NewDeviceSignsInAGuestAndOpensTheSubscriptionMenu()
        {
            using var game = new Game();
            game.Start();

            game.Until(() => game.Button("LoginOrSignup") != null, "the subscription menu");
            Assert.True(game.SceneLoaded("TellaRelSubscriptionMenu"));
            Assert.True(game.Manager.LoginAccessController.LoggedIn);
            Assert.True(game.Manager.Session.Data.IsStubUser);
            Assert.Equal(AccessType.None, game.Manager.Session.Data.accessType);
            Assert.Null(game.Button("Game"));

            // Signed out, the intro signs in the guest left in the shared keystore instead of making another.
            var guest = game.Manager.LoginAccessController.CurrentUserID;
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));
            game.Manager.GoToTellaRelIntro();
            game.Until(() => game.Logged("Stub user found in shared login") && game.Button("LoginOrSignup") != null, "the guest from the keystore");
            Assert.Equal(guest, game.Manager.LoginAccessController.CurrentUserID);
            // Because no stub_user_2 exists on the backend, no second guest was made.
            Assert.Null(game.Backend.FindUserByUsername("stub_user_2"));

            // A guest there that the backend refuses is passed over for a new one after the alert.
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));
            // Single requires that the keystore hold exactly one guest. This copy is altered and
            // written back, so the next intro finds a guest the backend refuses.
            var refused = game.Manager.LoginAccessController.GetUsersFromSharedKeystore(true, "PROD").stubUsers.Single();
            refused.oauth.device_secret = "revoked";
            ((ILoginAccessWithSharedKeystoreController)game.Manager.LoginAccessController).AddUserToSharedKeystore(refused);
            game.Manager.GoToTellaRelIntro();
            // Ok dismisses the alert for the refused guest, after which the intro creates the
            // second guest.
            game.Click("Ok");
            game.Until(() => game.Backend.FindUserByUsername("stub_user_2") != null && game.Button("LoginOrSignup") != null, "a new guest");
        }

        /// <summary>
        /// With free play set, the guest goes straight into the game, and sessionCount rises from 1
        /// to 2 as the second start signs in from the saved session. Past the threshold the apps
        /// hub opens, except for a launch with a referrer or for a student pass.
        /// </summary>
        [Fact]
        public void ReturningGuestWithFreePlayGoesToTheGameAndCountsSessionsAcrossRestarts()
        {
            using var game = new Game();
            game.EditSettings(WithFreePlay);
            game.Start();
            game.Until(() => game.Logged("Start game session for profile auto"), "the game");
            var guest = game.Manager.LoginAccessController.GetUsersFromSharedKeystore(true, "PROD").stubUsers.Single();
            Assert.Equal(AccessType.FreePlayWithoutIntroFlow, game.Manager.Session.Data.accessType);
            Assert.Equal(1, game.Manager.Session.Data.sessionCount);
            // Exactly one Start Game analytics event is logged for the first start.
            Assert.Single(game.Log, line => line.StartsWith("Analytics event: Start Game"));

            game.Start();
            game.Until(() => game.Logged("Start game session for profile auto"), "the game again");
            Assert.True(game.Logged("Analytics event: Authenticate User Through Session"));
            Assert.Equal(2, game.Manager.Session.Data.sessionCount);

            // Past the threshold the apps hub opens instead, unless another app launched this one.
            game.EditSettings(settings => settings.Replace("\"showAppsHubAtStart\": false", "\"showAppsHubAtStart\": true")
                .Replace("\"sessionsBeforeShowingAppsHub\": 3", "\"sessionsBeforeShowingAppsHub\": 2"));
            game.Start();
            game.Until(() => game.SceneLoaded("TellaRelAppsHub"), "the apps hub");
            // The referrer_app query marks a launch from another app, and that launch goes to the
            // game even though the threshold is met.
            game.Start("tellarel://open?referrer_app=other");
            game.Until(() => game.Logged("Start game session for profile auto"), "the game for the referrer");
            Assert.False(game.SceneLoaded("TellaRelAppsHub"));

            // Nor for a student pass.
            game.Backend.GrantFeature(guest.uuid, "tellarel_game");
            // The coupon runs for 30 days from now, so it is still valid at the next start.
            game.Backend.GrantStudentPassCoupon(guest.uuid, "tellarel_game", "CLASS1", DateTime.UtcNow.AddDays(30));
            // Signing the keystore guest in again reads the new feature and coupon, so the
            // following start knows about the student pass.
            Assert.Null(game.Await(game.Manager.LoginService.LoginWithSharedLoginUser(guest)));
            game.Start();
            game.Until(() => game.Logged("Start game session for profile auto"), "the student's game");
            Assert.False(game.SceneLoaded("TellaRelAppsHub"));
        }

        /// <summary>
        /// A game that played before starts offline straight into the game and logs the
        /// connectivity reason. With the backend stopped, the guest fails, and once the network is
        /// also gone the no-connection alert appears. A fresh offline device shows the alert again
        /// on each Ok until the network returns, then makes one guest.
        /// </summary>
        [Fact]
        public void OfflineStartPlaysWithEarlierAccessElseWaitsForTheNetwork()
        {
            using (var played = new Game())
            {
                played.EditSettings(WithFreePlay);
                played.Start();
                played.Until(() => played.Logged("Start game session"), "the game");
                // beforeLoad runs before the game loads, so the restart finds no network from its
                // very first check.
                played.Start(beforeLoad: () => Application.internetReachability = NetworkReachability.NotReachable);
                played.Until(() => played.Logged("Start game session"), "the game offline");
                Assert.True(played.Logged("Analytics event: Start-up screen {Reason=Lack of connectivity}"));
            }

            // A guest that can't be made (the backend is down) is tried again once the network is back.
            using (var down = new Game())
            {
                // With the backend stopped, the intro's guest creation fails, which is logged from
                // LoginService.HandleFailedLogin.
                down.Backend.Stop();
                down.Start();
                down.Until(() => down.Logged("LoginService.HandleFailedLogin"), "the failed guest");
                Application.internetReachability = NetworkReachability.NotReachable;
                // Dropping the network before Ok makes the retry take the no-connection path.
                down.Click("Ok");
                down.Until(() => down.Logged("ShowNoConnectionPopup"), "the network alert");
            }

            using var game = new Game();
            game.Start(beforeLoad: () => Application.internetReachability = NetworkReachability.NotReachable);
            game.Click("Ok");
            // Counting two exact ShowNoConnectionPopup lines shows that pressing Ok while still
            // offline raised the alert a second time.
            game.Until(() => game.Log.Count(line => line == "ShowNoConnectionPopup") == 2, "the alert again");
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            game.Click("Ok");
            game.Until(() => game.Button("LoginOrSignup") != null, "the subscription menu");
            // The absence of stub_user_2 shows that the retry once online made a single guest and
            // not one per alert.
            Assert.Null(game.Backend.FindUserByUsername("stub_user_2"));
        }

        /// <summary>
        /// When a guest sits in the keystore beside alice's real account, the login menu shows her
        /// username while the session stays a guest, with no web sign-in.
        /// </summary>
        [Fact]
        public void GuestBesideOtherSharedAccountsIsOfferedThemWithoutWebLogin()
        {
            using var game = new Game().StartAsGuest();
            SignInAliceInsteadOfTheGuest(game);
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));
            // Logout followed by CreateStubUser leaves a new guest signed in while alice stays in
            // the keystore.
            Assert.Null(game.Await(game.Manager.LoginService.CreateStubUser()));

            game.Manager.GoToTellaRelIntro();
            game.Until(() => game.Text("Username") == "alice", "the shared account");
            Assert.True(game.SceneLoaded("TellaRelLoginMenu"));
            Assert.True(game.Manager.Session.Data.IsStubUser);
        }

        /// <summary>
        /// A delete_shared_login_data launch clears the keystore and requests quit. It never checks
        /// access or loads a scene past TellaRelIntro.
        /// </summary>
        [Fact]
        public void DeleteSharedLoginDataLaunchClearsTheKeystoreAndQuitsWithoutAScreen()
        {
            using var game = new Game();
            game.Start("tellarel://open?delete_shared_login_data=1");
            game.Until(() => EngineHost.QuitRequested, "the quit");
            // The predicate is never true, so the engine keeps running for the full given limit,
            // and any late access check or scene load would appear in the log or the scene list.
            EngineHost.RunUntil(() => false, 5);
            Assert.True(game.Logged("ClearSharedKeystore"));
            Assert.False(game.Logged("CheckHasAccess"));
            Assert.Equal(new[] { "TellaRelIntro" }, game.SceneNames());
        }

        /// <summary>
        /// On a new device an enroll link signs in and opens the student-pass menu rather than the
        /// subscription menu. While signed out, a launch link from another scheme naming alice's id
        /// stays pending until the intro signs her in and confirms her.
        /// </summary>
        [Fact]
        public void StudentPassLinksOpenTheMenuAfterSignInOrSignInAsTheStudent()
        {
            using (var enrolling = new Game())
            {
                enrolling.Start("tellarel://studentpass/enroll?code=CLASS1");
                enrolling.Until(() => enrolling.SceneLoaded("RalvaniaStudentPassMenu"), "the student-pass menu");
                Assert.True(enrolling.Manager.LoginAccessController.LoggedIn);
                Assert.False(enrolling.SceneLoaded("TellaRelSubscriptionMenu"));
            }

            using var game = new Game().StartAsGuest();
            SignInAliceInsteadOfTheGuest(game);
            var alice = game.Manager.LoginAccessController.CurrentUserID;
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));

            // Opening the link before the intro only records the launch, and LaunchIsPending shows
            // that it is being held.
            EngineHost.OpenDeepLink("other://studentpass/launch?user_id=" + alice);
            Assert.True(game.Manager.StudentPassController.LaunchIsPending);
            game.Manager.GoToTellaRelIntro();
            // The confirm line in the log must carry alice's id with signedIn:True, and afterwards
            // the pending flag is cleared.
            game.Until(() => game.Logged("ConfirmStudentPassUserIsSignedIn user_id:" + alice + " signedIn:True"), "the student");
            Assert.Equal(alice, game.Manager.LoginAccessController.CurrentUserID);
            Assert.False(game.Manager.StudentPassController.LaunchIsPending);
        }

        /// <summary>
        /// Access is denied at first, then taken from local store receipts, and later from backend
        /// entitlements read at sign-in. A real account's purchases are sent to the backend. Checks
        /// made offline or while signed out throw InvalidOperationException.
        /// </summary>
        [Fact]
        public void AccessComesFromTheBackendThenLocalReceiptsAndNoneResetsTheSession()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            Assert.IsType<NoAccessException>(game.Await(manager.AccessService.CheckAccessToGame()));
            // The denied check records false in hadAccessToGameLastTimeOnline.
            Assert.False(manager.Session.Data.hadAccessToGameLastTimeOnline);

            CodelessIAPStoreListener.Instance.StoreController.products.AddPurchase("tellarel.lifetime", ProductType.NonConsumable, "receipt-lifetime");
            Assert.Null(game.Await(manager.AccessService.CheckAccessToGame()));
            Assert.Equal(AccessType.OneTimePurchase, manager.Session.Data.accessType);
            CodelessIAPStoreListener.Instance.StoreController.products.AddPurchase("tellarel.monthly", ProductType.Subscription, "receipt-monthly");
            Assert.Null(game.Await(manager.AccessService.CheckAccessToGame()));
            // With both a lifetime purchase and a monthly subscription present, Subscription is
            // the access type reported.
            Assert.Equal(AccessType.Subscription, manager.Session.Data.accessType);
            // No receipts reach the backend while only the guest is signed in.
            Assert.Empty(game.Backend.Receipts);

            // Backend entitlements, read at sign-in; a restart empties the store stand-in.
            var guest = manager.LoginAccessController.GetUsersFromSharedKeystore(true, "PROD").stubUsers.Single();
            game.Start();
            game.Until(() => game.Logged("Start game session"), "the game with the saved access");
            // game.Manager is reread after Start, so the sign-ins below use the restarted game's
            // services.
            manager = game.Manager;
            // Signs the keystore guest in again, which reloads backend entitlements, and checks
            // the access type that results.
            void SignInAgain(AccessType expected)
            {
                Assert.Null(game.Await(manager.LoginService.LoginWithSharedLoginUser(guest)));
                Assert.Equal(expected, manager.Session.Data.accessType);
            }
            // An expired subscription or coupon gives nothing: beside the feature, that alone counts.
            game.Backend.GrantSubscription(guest.uuid, "tellarel.monthly", DateTime.UtcNow.AddDays(-1));
            game.Backend.GrantStudentPassCoupon(guest.uuid, "tellarel_game", "EXPIRED", DateTime.UtcNow.AddDays(-1));
            // An expired subscription plus an expired coupon gives None.
            SignInAgain(AccessType.None);
            game.Backend.GrantFeature(guest.uuid, "tellarel_game");
            // The feature alone gives OneTimePurchase, and the expired coupon changes nothing.
            SignInAgain(AccessType.OneTimePurchase);
            game.Backend.GrantStudentPassCoupon(guest.uuid, "tellarel_game", "CLASS1", DateTime.UtcNow.AddDays(30));
            // A valid coupon lifts feature access to StudentPass, and its code is cached both in
            // the session and in session.json.
            SignInAgain(AccessType.StudentPass);
            Assert.Equal("CLASS1", manager.Session.Data.cachedStudentPassFeatureCoupon.code);
            Assert.Equal("CLASS1", (string)JObject.Parse(File.ReadAllText(Path.Combine(game.DataPath, "session.json")))["cachedStudentPassFeatureCoupon"]["code"]);
            game.Backend.GrantSubscription(guest.uuid, "tellarel.monthly", DateTime.UtcNow.AddDays(30));
            SignInAgain(AccessType.Subscription);
            // A live subscription outranks the coupon, and the cached coupon is dropped.
            Assert.Null(manager.Session.Data.cachedStudentPassFeatureCoupon);

            // A real account's purchases go to the backend.
            CodelessIAPStoreListener.Instance.StoreController.products.AddPurchase("tellarel.monthly", ProductType.Subscription, "receipt-monthly");
            SignInAliceInsteadOfTheGuest(game);
            Assert.Equal(AccessType.Subscription, manager.Session.Data.accessType);
            // Until waits for a backend receipt whose body contains receipt-monthly, sent once
            // alice is signed in.
            game.Until(() => game.Backend.Receipts.Any(receipt => receipt.Body.Contains("receipt-monthly")), "the receipt");

            Application.internetReachability = NetworkReachability.NotReachable;
            // Offline, the check throws InvalidOperationException rather than NoAccessException.
            Assert.IsType<InvalidOperationException>(game.Await(manager.AccessService.CheckAccessToGame()));
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Assert.Null(game.Await(manager.LoginAccessController.Logout()));
            // With nobody signed in, the check throws the same type.
            Assert.IsType<InvalidOperationException>(game.Await(manager.AccessService.CheckAccessToGame()));
        }

        /// <summary>
        /// A missing deviceSecret is restored from the token's device_secret for the same guest. If
        /// both are gone, the guest is replaced by a new one with a fresh secret, while alice in
        /// the same state stays signed in.
        /// </summary>
        [Fact]
        public void MissingDeviceSecretIsRecoveredOrTheGuestReplacedButARealUserLeftAlone()
        {
            using var game = new Game().StartAsGuest();
            var guest = game.Manager.LoginAccessController.CurrentUserID;
            // Only the top-level deviceSecret is nulled, and the token still holds its
            // device_secret.
            game.EditSession(session => session["deviceSecret"] = null);
            game.StartAsGuest();
            Assert.Null(game.Await(MissingDeviceSecretPatch.Patch(game.Manager)));
            // Recovery copies the token's DeviceSecret into deviceSecret.
            Assert.Equal(game.Manager.Session.Data.token.DeviceSecret, game.Manager.Session.Data.deviceSecret);
            Assert.Equal(guest, game.Manager.LoginAccessController.CurrentUserID);

            // The chained assignment nulls both the top-level secret and the token's secret.
            game.EditSession(session => session["deviceSecret"] = session["token"]["device_secret"] = null);
            game.StartAsGuest();
            Assert.Null(game.Await(MissingDeviceSecretPatch.Patch(game.Manager)));
            Assert.NotEqual(guest, game.Manager.LoginAccessController.CurrentUserID);
            Assert.False(string.IsNullOrEmpty(game.Manager.Session.Data.deviceSecret));

            SignInAliceInsteadOfTheGuest(game);
            var alice = game.Manager.LoginAccessController.CurrentUserID;
            game.EditSession(session => session["deviceSecret"] = session["token"]["device_secret"] = null);
            game.Start();
            // The restart waits for TellaRelSubscriptionMenu before the patch runs.
            game.Until(() => game.SceneLoaded("TellaRelSubscriptionMenu"), "the first screen");
            Assert.Null(game.Await(MissingDeviceSecretPatch.Patch(game.Manager)));
            Assert.Equal(alice, game.Manager.LoginAccessController.CurrentUserID);
        }

        /// <summary>
        /// Progress a guest saved in the temporary profile moves to the profile chosen after alice
        /// signs in. GoToGame leads through the parent gate to the profile list, where picking Anna
        /// starts her session on the game menu.
        /// </summary>
        [Fact]
        public void GameStartSendsARealAccountToPickAProfileThenStartsItWithTheTemporaryState()
        {
            using var game = new Game();
            game.EditSettings(WithFreePlay);
            game.Start();
            game.Until(() => game.Logged("Start game session for profile auto"), "the guest's game");
            var manager = game.Manager;
            // A Profile with no id is the temporary profile, and the guest's level 3 state is
            // written there.
            manager.ProfileStateManagerFactory.Create(new Profile()).SetState("{\"level\":3}");
            SignInAliceInsteadOfTheGuest(game);
            ((SyncProfileManager)manager.ProfileManager).Add(new Profile("anna", "Anna"));

            manager.GoToGame();
            game.PassParentGate();
            game.Click("Anna");
            game.Until(() => game.Logged("Start game session for profile anna"), "Anna's game");
            Assert.True(game.SceneLoaded("TellaRelGameMenu"));
            // Anna's profile now holds the temporary state, and the temporary profile is left
            // empty.
            Assert.Equal("{\"level\":3}", manager.ProfileStateManagerFactory.Create(new Profile("anna", "Anna")).GetState());
            Assert.Null(manager.ProfileStateManagerFactory.Create(new Profile()).GetState());
            // Only one Start Game event is logged across both the guest's session and Anna's.
            Assert.Single(game.Log, line => line.StartsWith("Analytics event: Start Game"));
        }
    }
}
