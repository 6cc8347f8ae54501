/*
 * Drives the TellaRel login menu through the Game harness. A test starts as a guest, opens
 * GoToTellaRelLoginMenu through Callbacks, presses buttons by name and waits with Until for a
 * text, a log line or a callback flag. Game.Await gives back the error of the awaited call, or
 * null when it succeeded, and can run an action alongside it to answer the dialogs the call
 * raises. Platform and reachability flags are static Application members, so a test sets them
 * before the step that reads them. The keystore test talks to the LoginAccessControllerProxy
 * directly, with a fresh controller and storage stub swapped in.
 */
using System;
using System.Linq;
using System.Threading;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Cysharp.Threading.Tasks;
using TellaRel;
using TellaRel.Login;
using UnityEngine;
using UnityEngine.CrashReportHandler;
using VALROVIA.Backend.Authenticator;
using VALROVIA.TorbeRia;
using Xunit;

namespace Security.Tests
{
    /// <summary>The login menu (shared account, parent gate, web login), the shared keystore and LoginService failures.</summary>
    public class LoginMenuTests
    {
        /// <summary>
        /// Records which of the menu's two callbacks ran. Both flags stay false while the menu is
        /// still waiting on the user, and the tests check exactly that between steps.
        /// </summary>
        private sealed class Callbacks
        {
            public bool Succeeded;
            public bool Failed;

            /// <summary>
            /// Clears both flags before every opening, so one instance can be reused for a second
            /// opening of the menu. The menu's task is started with Forget and not awaited, which
            /// leaves the test free to click through it while it runs.
            /// </summary>
            public void Open(Game game, bool showSignupOrSkipDialog, bool skipSharedLogin, bool skipWebLogin)
            {
                Succeeded = Failed = false;
                game.Manager.GoToTellaRelLoginMenu(showSignupOrSkipDialog, skipSharedLogin, skipWebLogin,
                    () => Succeeded = true, () => Failed = true).Forget();
            }
        }

        /// <summary>
        /// Leaves alice in the device's shared keystore while a fresh stub user is signed in: alice
        /// signs in on the web, logs out, and then a stub user is created. Each call must give back
        /// no error, so a broken setup fails here rather than inside the test.
        /// </summary>
        private static Game GuestBesideAlice()
        {
            var game = new Game().StartAsGuest();
            Assert.Null(game.Await(game.Manager.LoginService.LoginWithBrowserToken(game.SignInOnTheWeb())));
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));
            Assert.Null(game.Await(game.Manager.LoginService.CreateStubUser()));
            return game;
        }

        /// <summary>
        /// With the shared login not skipped, the menu first offers the stored account. Continue
        /// must sign in as that account, matched against alice's backend uuid.
        /// </summary>
        [Fact]
        public void SharedAccountIsOfferedAndContinueSignsInWithIt()
        {
            using var game = GuestBesideAlice();
            var menu = new Callbacks();
            menu.Open(game, false, false, false);
            game.Until(() => game.Text("Username") == "alice", "the shared account");
            game.Click("Continue");
            game.Until(() => menu.Succeeded, "the success callback");
            Assert.Equal(game.Backend.FindUserByUsername("alice").Uuid, game.Manager.LoginAccessController.CurrentUserID);
        }

        /// <summary>
        /// skipWebLogin decides what follows a declined stored account. When it is skipped, the
        /// menu ends in the failure callback and no gate instruction ever shows. When it is
        /// allowed, the menu moves on to the parent gate, and neither callback has run while the
        /// gate waits.
        /// </summary>
        [Fact]
        public void DeclinedSharedAccountGoesToTheParentGateOrFailsWhenWebLoginIsSkipped()
        {
            using var game = GuestBesideAlice();
            var menu = new Callbacks();
            menu.Open(game, false, false, true);
            game.Click("DontUseAccount");
            game.Until(() => menu.Failed, "the failure callback");
            Assert.Null(game.Text("Instruction"));

            menu.Open(game, false, false, false);
            game.Click("DontUseAccount");
            game.Until(() => game.Text("Instruction") != null, "the parent gate");
            Assert.False(menu.Failed || menu.Succeeded);
        }

        /// <summary>
        /// skipSharedLogin goes straight to the parent gate. After the web sign-in, alice is the
        /// only real account in the keystore, the guest's stub entry is gone, and the controller
        /// records that the previous user was a stub.
        /// </summary>
        [Fact]
        public void WebLoginThroughTheParentGateReplacesTheGuestWithTheRealAccount()
        {
            using var game = new Game().StartAsGuest();
            var guest = game.Manager.LoginAccessController.CurrentUserID;
            var menu = new Callbacks();
            menu.Open(game, false, true, false);
            game.PassParentGate();
            game.Until(() => menu.Succeeded, "the success callback");

            var keystore = game.Manager.LoginAccessController.GetUsersFromSharedKeystore(true, "PROD");
            Assert.Equal("alice", keystore.users.Single().username);
            Assert.DoesNotContain(keystore.stubUsers, user => user.uuid == guest);
            Assert.False(game.Manager.Session.Data.IsStubUser);
            Assert.True(game.Manager.LoginAccessController.PreviousUserWasStubUser);
        }

        /// <summary>
        /// The menu ends without a user in four ways here: the gate is closed, the attempt is
        /// cancelled, a sign-in error is answered with Retry, or the call is made with no callbacks
        /// at all.
        /// </summary>
        [Fact]
        public void RefusedGateCancelSkipOrFailedSignInEndInTheFailureCallback()
        {
            using var game = new Game().StartAsGuest();
            var menu = new Callbacks();
            menu.Open(game, false, true, false);
            game.Click("Close");
            game.Until(() => menu.Failed, "the closed gate");

            // Without a full-screen browser, Cancel shows after 4 s; it cancels the attempt.
            game.Backend.Dispose();
            menu.Open(game, false, true, false);
            game.PassParentGate();
            game.Until(() => game.Shown("LoginSpinner") == false && game.Logged("opening the sign-in page"), "the attempt");
            // 3.5 s is below the 4 s delay, so no CancelLogin button may exist yet.
            EngineHost.RunUntil(() => false, 3.5f);
            Assert.Null(game.Button("CancelLogin"));
            game.Click("CancelLogin");
            game.Until(() => menu.Failed, "the cancelled attempt");
            Assert.False(game.Manager.LoginAccessController.LoggedIn);

            // A failed sign-in shows the localized message, logs the error, and Retry starts a new attempt.
            menu.Open(game, true, true, false);
            game.Click("Ok");
            game.Until(() => game.Logged("opening the sign-in page"), "the browser");
            // Takes the state parameter from the last authorize URL so the callback answers this
            // attempt. For example, from ?x=1&state=abc&y=2, splitting on state= leaves abc&y=2,
            // and splitting on & leaves abc.
            var state = game.Log.Last(line => line.Contains("/oauth/authorize")).Split("state=")[1].Split('&')[0];
            // An error in the callback, given in place of a code, fails the attempt.
            EngineHost.OpenDeepLink("tellarel://oauth/callback?error=access_denied&state=" + state);
            game.Until(() => game.Text("Error") == game.Manager.LocalizeText("generic_error_unexpected_message"), "the error");
            Assert.True(game.Logged("OnFailedAuthentication: System.Exception: Sign-in was not completed: access_denied"));
            Assert.False(game.Shown("LoginSpinner"));
            // Counting the browser openings before Retry lets the wait prove that exactly one new
            // attempt started.
            var attempts = game.Log.Count(line => line.Contains("opening the sign-in page"));
            game.Click("Retry");
            game.Until(() => game.Log.Count(line => line.Contains("opening the sign-in page")) == attempts + 1, "the new attempt");
            Assert.Null(game.Text("Error"));

            Assert.IsType<ArgumentException>(game.Await(game.Manager.GoToTellaRelLoginMenu(false, true, true, null, null)));
        }

        /// <summary>
        /// After the gate, the signup-login-or-skip choice shows. Cancel skips it and ends in the
        /// failure callback, and the browser is never opened.
        /// </summary>
        [Fact]
        public void ChooseSignupLoginOrSkipLetsTheUserSkip()
        {
            using var game = new Game().StartAsGuest();
            var menu = new Callbacks();
            menu.Open(game, true, true, false);
            game.PassParentGate();
            game.Until(() => game.Text("CancelLabel") != null, "the choice");
            game.Click("Cancel");
            game.Until(() => menu.Failed, "the skipped login");
            Assert.False(game.Logged("opening the sign-in page"));
        }

        /// <summary>
        /// With FullScreen browser settings on an Android player, sign-in opens the plugin's web
        /// view and only the spinner shows. Even after 5 s, past the 4 s delay of the
        /// system-browser case, no CancelLogin button appears.
        /// </summary>
        [Fact]
        public void FullScreenBrowserShowsOnlyTheSpinner()
        {
            using var game = new Game();
            game.EditSettings(settings => settings.Replace("\"androidBrowserSettings\": \"SystemBrowser\"", "\"androidBrowserSettings\": \"FullScreen\""));
            game.StartAsGuest();
            Application.isEditor = false;
            Application.platform = RuntimePlatform.Android;
            new Callbacks().Open(game, false, true, false);
            game.PassParentGate();
            game.Until(() => game.Shown("LoginSpinner"), "the spinner");
            EngineHost.RunUntil(() => false, 5);
            Assert.Null(game.Button("CancelLogin"));
            Assert.Contains(AndroidJavaObject.Calls, call => call.member == "showWebView");
        }

        [Fact]
        public void SharedKeystoreThroughTheProxyFiltersCachesValidatesAndOrdersItsAccounts()
        {
            // Builds a keystore entry whose OAuth device secret is non-empty unless one is given.
            SharedLoginUser User(string uuid, string username, string environment = "PROD", string secret = "secret") => new SharedLoginUser
            {
                uuid = uuid, username = username, name = username, environment = environment,
                oauth = new SharedLoginOauthData { device_secret = secret, id_token = "id-" + uuid }
            };
            using var game = new Game().StartAsGuest();
            // The cast fails unless the game's controller is the proxy.
            var keystore = (LoginAccessControllerProxy)game.Manager.LoginAccessController;
            // A guest session leaves exactly one stub user in the keystore.
            Assert.Single(keystore.GetUsersFromSharedKeystore(true, "PROD").stubUsers);
            IAuthenticator handed = null;
            keystore.OnAuthenticatorSet += authenticator => handed = authenticator;
            // Setting the session's token must hand an authenticator to OnAuthenticatorSet
            // subscribers.
            keystore.SetTokenAndUser(game.Manager.Session.Data.token);
            Assert.NotNull(handed);

            // Swapped, the proxy forwards to the new controller and its storage.
            var storage = new SharedLoginStorageStub("");
            // The new controller gets empty storage, and the proxy now answers from it, with zero
            // entries for every environment.
            keystore.LoginAccessControllerImplementation = new LoginAccessController(null, storage, null, game.Manager.Session, null);
            Assert.Equal(0, keystore.GetUsersFromSharedKeystore(true, "").Count);

            // Tracing the adds: stub_user_1 lands among the stub users, bob and carol are real
            // users in PROD and STAGE, dave's empty secret leaves him out whenever secrets are
            // checked, and the second bob adds no duplicate.
            keystore.AddUserToSharedKeystore(User("1", "stub_user_1"));
            keystore.AddUserToSharedKeystore(User("2", "bob"));
            keystore.AddUserToSharedKeystore(User("3", "carol", "STAGE"));
            keystore.AddUserToSharedKeystore(User("4", "dave", secret: ""));
            keystore.AddUserToSharedKeystore(User("2", "bob"));
            // With secrets checked and an empty environment, both environments come back, bob then
            // carol. Passing false with PROD narrows the result to bob alone.
            var all = keystore.GetUsersFromSharedKeystore(true, "");
            Assert.Equal(new[] { "2", "3" }, all.users.Select(user => user.uuid));
            Assert.Equal("1", all.stubUsers.Single().uuid);
            Assert.Equal("2", keystore.GetUsersFromSharedKeystore(false, "PROD").users.Single().uuid);

            // Blanks every stored secret. With checking off, three entries still come back; with
            // it on, none do.
            storage.SetUsersListJson(storage.GetUsersListJson().Replace("\"secret\"", "\"\""));
            Assert.Equal(3, keystore.GetUsersFromSharedKeystore(false, "").Count);
            Assert.Equal(0, keystore.GetUsersFromSharedKeystore(true, "").Count);

            // erin has a valid secret, so only the removal keeps the checked count at zero.
            keystore.AddUserToSharedKeystore(User("5", "erin"));
            keystore.RemoveUserFromSharedKeystore("5");
            Assert.Equal(0, keystore.GetUsersFromSharedKeystore(true, "").Count);

            // Stored JSON that cannot be parsed reads as an empty keystore and is overwritten with
            // the empty shape.
            storage.SetUsersListJson("{ not json");
            Assert.Equal(0, keystore.GetUsersFromSharedKeystore(true, "").Count);
            Assert.Equal("{\"users\":[],\"stubUsers\":[]}", storage.GetUsersListJson());
        }

        /// <summary>
        /// The user endpoint is pointed at a path that does not exist, so LoginWithBrowserToken has
        /// its token but fails while fetching the user. The failure must show an alert with the
        /// exception's message and a retry button, leave no login and no access, and send the
        /// Authenticate Error event.
        /// </summary>
        [Fact]
        public void FailureAfterTheTokenResetsAccessLogsOutAlertsAndThrows()
        {
            using var game = new Game().StartAsGuest();
            var token = game.SignInOnTheWeb();
            game.EditSettings(settings => settings.Replace("/api/user", "/api/nowhere"));
            game.Start();
            // The game restarts with the edited settings, and the login is only made once the
            // subscription menu is up.
            game.Until(() => game.Button("LoginOrSignup") != null, "the subscription menu");
            var manager = game.Manager;

            string title = null, message = null, button = null;
            // Once the alert's Ok appears, the action records the alert's texts and then presses
            // Ok, so the awaited login can finish.
            var error = game.Await(manager.LoginService.LoginWithBrowserToken(token), () =>
            {
                if (game.Button("Ok") != null)
                {
                    (title, message, button) = (game.Text("Title"), game.Text("Message"), game.Text("OkLabel"));
                    game.Click("Ok");
                }
            });
            Assert.IsType<LoginException>(error);
            Assert.Equal((manager.LocalizeText("generic_error_unexpected_title"), error.Message, manager.LocalizeText("retry")), (title, message, button));
            Assert.False(manager.LoginAccessController.LoggedIn);
            Assert.Equal(SessionData.AccessType.None, manager.Session.Data.accessType);
            Assert.True(game.Logged("Analytics event: Authenticate Error"));

            // A real account whose profiles can't be synchronized (here: a cancelled sync) fails too.
            game.EditSettings(settings => settings.Replace("/api/nowhere", "/api/user"));
            game.StartAsGuest();
            ((SyncProfileManager)game.Manager.ProfileManager).Add(new Profile("anna", "Anna"));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            error = game.Await(game.Manager.LoginService.LoginWithBrowserToken(game.SignInOnTheWeb(), cancelled.Token),
                () => game.Button("Ok")?.onClick.Invoke());
            Assert.IsType<LoginException>(error);
            Assert.True(game.Logged("Analytics event: Authenticate SynchronizeProfiles Error"));
            Assert.False(game.Manager.LoginAccessController.LoggedIn);
        }

        [Fact]
        public void CrashReportsCarryTheCurrentUser()
        {
            using var game = new Game().StartAsGuest();
            // The signed-in user's id is set as the crash reports' userid metadata and is removed
            // on logout.
            Assert.Equal(game.Manager.LoginAccessController.CurrentUserID, CrashReportHandler.GetUserMetadata("userid"));
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));
            Assert.Null(CrashReportHandler.GetUserMetadata("userid"));
        }
    }
}
