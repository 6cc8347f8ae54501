/*
 * Drives a Game harness through sign-in flows and checks the results in the session data, the
 * shared keystore, the backend's user list and the captured log. Every test begins with
 * StartAsGuest, so a guest is already signed in. Await yields null when a login task succeeds and
 * the error otherwise, which the asserts compare by type. Application.internetReachability is
 * global engine state, so it is set back to reachable before any later step that needs the
 * network.
 */
using System.IO;
using System.Linq;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using TellaRel;
using TellaRel.Login;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using Xunit;

namespace Security.Tests
{
    /// <summary>Guest accounts, web sign-in, the shared-login exchange, refresh and logout against the backend stand-in.</summary>
    public class SignInTests
    {
        /// <summary>
        /// The backend names the new guest stub_user_1. Its uuid must match the controller's
        /// current id, the session's username and the one stub user in the PROD keystore, and the
        /// log must show both the access check and a Create Account analytics event.
        /// </summary>
        [Fact]
        public void GuestAccountTakesTheTokensUserAndJoinsTheSharedKeystore()
        {
            using var game = new Game().StartAsGuest();
            var controller = game.Manager.LoginAccessController;

            var guest = game.Backend.FindUserByUsername("stub_user_1");
            Assert.Equal(guest.Uuid, controller.CurrentUserID);
            Assert.Equal("stub_user_1", game.Manager.Session.Data.userData.user.username);
            // Assert.Single proves that exactly one guest sits in the keystore and also returns it
            // for the uuid comparison.
            Assert.Equal(guest.Uuid, Assert.Single(controller.GetUsersFromSharedKeystore(true, "PROD").stubUsers).uuid);
            Assert.True(game.Logged("AccessService.CheckAccessToGame"));
            Assert.True(game.Logged("Analytics event: Authenticate {authentication_action=Create Account"));
        }

        /// <summary>
        /// Guest creation fails in three ways: while already signed in, while offline, and when the
        /// backend refuses the request.
        /// </summary>
        [Fact]
        public void CreatingAGuestFailsWhenSignedInOfflineOrRefused()
        {
            using var game = new Game().StartAsGuest();
            Assert.IsType<InvalidLoginOperationException>(game.Await(game.Manager.LoginService.CreateStubUser()));
            // The logout clears the signed-in state, so the offline attempt below fails for lack
            // of network and not for the earlier reason.
            Assert.Null(game.Await(game.Manager.LoginAccessController.Logout()));

            Application.internetReachability = NetworkReachability.NotReachable;
            Assert.IsType<InvalidLoginOperationException>(game.Await(game.Manager.LoginService.CreateStubUser()));
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

            // The token endpoint refuses a sign-up request without a grant.
            game.EditSettings(settings => settings.Replace("/api/signup", "/oauth/token"));
            // Start reruns the game with the edited settings. The intro then tries to make a guest
            // itself and shows the refusal in the Message text.
            game.Start();
            // The ?. and == true keep a missing Message element from throwing while Until polls.
            game.Until(() => game.Text("Message")?.EndsWith("Error #1001") == true, "the intro's refused sign-up");
            // While it awaits, the second argument clicks Ok whenever that button exists, so the
            // alert raised by the failure is dismissed and the task can finish.
            var error = game.Await(game.Manager.LoginService.CreateStubUser(), () => game.Button("Ok")?.onClick.Invoke());
            Assert.IsType<LoginException>(error);
            Assert.EndsWith("Error #1001", error.Message);
            Assert.False(game.Manager.LoginAccessController.LoggedIn);
            Assert.True(game.Logged("Analytics event: Authenticate Error"));
        }

        /// <summary>
        /// The browser flow returns a token whose JWT user id is alice's. A second attempt while
        /// one is pending throws, and an error redirect carrying the pending state is reported
        /// through OnFailedAuthentication.
        /// </summary>
        [Fact]
        public void WebSignInRedirectsBackWithACodeThatIsExchangedForTheAccountsToken()
        {
            using var game = new Game().StartAsGuest();
            var controller = game.Manager.LoginAccessController;
            string failure = null;
            // The handler captures the message so that Until can wait on it.
            controller.OnFailedAuthentication += message => failure = message;

            var token = game.SignInOnTheWeb();
            Assert.Equal(game.Backend.FindUserByUsername("alice").Uuid, JWTTokenDecoder.ExtractUserIDFromToken(token.AccessToken));

            // This call leaves an attempt pending, which is why the next call throws a
            // LoginException.
            controller.AttemptAuthenticate();
            Assert.Throws<LoginException>(() => controller.AttemptAuthenticate());
            // The state is cut from the last logged authorize URL, between state= and the next &,
            // so the callback matches the pending attempt.
            var state = game.Log.Last(line => line.Contains("/oauth/authorize")).Split("state=")[1].Split('&')[0];
            // The callback carries error=access_denied for that state instead of a code.
            EngineHost.OpenDeepLink("tellarel://oauth/callback?error=access_denied&state=" + state);
            game.Until(() => failure != null, "the failure");
            Assert.Contains("access_denied", failure);

            // A failed attempt leaves room for the next one (the login screen's Retry).
            Assert.NotNull(game.SignInOnTheWeb());
        }

        /// <summary>
        /// After a browser sign-in, alice is kept in the keystore as a real account. Switching to
        /// her through the shared login is refused while a real account is signed in and allowed
        /// from a fresh guest. It fails with a LoginException once her stored device secret no
        /// longer matches.
        /// </summary>
        [Fact]
        public void SharedLoginExchangeSwitchesAGuestButNotARealAccount()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            Assert.Null(game.Await(manager.LoginService.LoginWithBrowserToken(game.SignInOnTheWeb())));
            // The users list holds real accounts, apart from stubUsers, and Single proves alice is
            // the only one.
            var alice = Assert.Single(manager.LoginAccessController.GetUsersFromSharedKeystore(true, "PROD").users);
            Assert.IsType<InvalidLoginOperationException>(game.Await(manager.LoginService.LoginWithSharedLoginUser(alice)));

            Assert.Null(game.Await(manager.LoginAccessController.Logout()));
            // A new guest gives the switch a guest session to start from.
            Assert.Null(game.Await(manager.LoginService.CreateStubUser()));
            Assert.Null(game.Await(manager.LoginService.LoginWithSharedLoginUser(alice)));
            Assert.Equal(alice.uuid, manager.LoginAccessController.CurrentUserID);

            Assert.Null(game.Await(manager.LoginAccessController.Logout()));
            Assert.Null(game.Await(manager.LoginService.CreateStubUser()));
            // Altering device_secret on this keystore copy makes the exchange fail. The resulting
            // alert is dismissed through Ok while awaiting.
            alice.oauth.device_secret = "unknown";
            var error = game.Await(manager.LoginService.LoginWithSharedLoginUser(alice), () => game.Button("Ok")?.onClick.Invoke());
            Assert.IsType<LoginException>(error);
            // After the failed exchange nobody is signed in, not even the guest created just
            // before it.
            Assert.False(manager.LoginAccessController.LoggedIn);
        }

        /// <summary>
        /// Zeroing expires_at in the saved session forces a refresh at the next start, and the
        /// guest keeps its id. A second expiry is refreshed as well, and an unknown refresh token
        /// still lets the start reach the login menu.
        /// </summary>
        [Fact]
        public void ExpiredSessionIsRefreshedAtStartAndARefusedRefreshStillGoesOn()
        {
            using var game = new Game().StartAsGuest();
            var guest = game.Manager.LoginAccessController.CurrentUserID;

            // EditSession changes the saved session before the next Start, and 0 is an expiry that
            // has already passed.
            game.EditSession(session => session["token"]["expires_at"] = 0);
            game.Start();
            game.Until(() => game.Button("LoginOrSignup") != null, "the subscription menu");
            Assert.True(game.Logged("OnRefreshExpiredSessionSuccess"));
            Assert.False(game.Manager.LoginAccessController.SessionExpired);
            Assert.Equal(guest, game.Manager.LoginAccessController.CurrentUserID);
            // Expiring again checks that the session written by the first refresh can be refreshed
            // in turn.
            game.EditSession(session => session["token"]["expires_at"] = 0);
            game.Start();
            game.Until(() => game.Logged("OnRefreshExpiredSessionSuccess"), "the second refresh");

            game.EditSession(session =>
            {
                session["token"]["expires_at"] = 0;
                session["token"]["refresh_token"] = "refused";
            });
            game.Start();
            game.Until(() => game.Logged("OnRefreshExpiredSessionError"), "the refused refresh");
            // Even though the refresh failed, the start goes on and lands on TellaRelLoginMenu.
            game.Until(() => game.SceneLoaded("TellaRelLoginMenu"), "the first screen");
        }

        /// <summary>
        /// A successful logout removes profiles and the temporary state, clears the current user,
        /// opens the backend logout URL and drops the token from session.json. Logging out twice
        /// fails, and so does logging out offline while holding a profile or after the backend
        /// stops knowing the token.
        /// </summary>
        [Fact]
        public void LogoutSynchronizesRemovesProfilesRevokesAndClearsTheSession()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            ((SyncProfileManager)manager.ProfileManager).Add(new Profile("anna", "Anna"));
            // A Profile built with no arguments holds the temporary state, which the logout must
            // clear.
            var temporaryState = manager.ProfileStateManagerFactory.Create(new Profile());
            temporaryState.SetState("{\"level\":3}");
            // The token is kept so the test can later check that session.json no longer contains
            // it.
            var token = manager.Session.Data.token.AccessToken;

            Assert.Null(game.Await(manager.LoginAccessController.Logout()));
            Assert.Equal(0, manager.ProfileManager.Count);
            Assert.Null(temporaryState.GetState());
            Assert.Null(manager.LoginAccessController.CurrentUserID);
            Assert.True(game.Logged("Application.OpenURL: " + game.Backend.BaseUrl + "/oauth/logout"));
            Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(game.DataPath, "session.json")));
            // With no one signed in, a second Logout fails with a LoginException.
            Assert.IsType<LoginException>(game.Await(manager.LoginAccessController.Logout()));

            // A profile that can't be synchronized (offline) keeps the account signed in.
            Assert.Null(game.Await(manager.LoginService.CreateStubUser()));
            ((SyncProfileManager)manager.ProfileManager).Add(new Profile("anna", "Anna"));
            Application.internetReachability = NetworkReachability.NotReachable;
            // This failure is a LoginAccessException, and LoggedIn stays true, so the session was
            // left in place.
            Assert.IsType<LoginAccessException>(game.Await(manager.LoginAccessController.Logout()));
            Assert.True(manager.LoginAccessController.LoggedIn);

            // The backend no longer knows the token: the revoke is refused.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            game.Backend.Dispose();
            // The refused revoke surfaces as the same LoginAccessException type as the offline
            // case.
            Assert.IsType<LoginAccessException>(game.Await(manager.LoginAccessController.Logout()));
        }
    }
}
