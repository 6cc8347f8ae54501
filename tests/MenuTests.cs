/*
 * Exercises the TellaRel manager's dialogs, parent gate, popups, menus and scene transitions
 * through the Game harness. Each test starts the game, opens a menu or asks for a dialog, presses
 * buttons by name and waits with Until for texts, log lines, scenes or callbacks. The helpers fit
 * into this loop. Settle runs a second of frames to show that something did not happen. Press
 * waits out any SceneTransitioner so a click lands in the new scene. Offline flips
 * Application.internetReachability, a static flag that stays set until it is turned back. Log
 * counts tell a repeated menu visit from the first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using TellaRel;
using TellaRel.BrowserDialog;
using TellaRel.Login;
using TellaRel.Runtime.Login.Utilities;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using valrovia.ViewSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace Security.Tests
{
    /// <summary>Dialogs, the parent gate, the popups games call, the menus and the scene transitions.</summary>
    public class MenuTests
    {
        /// <summary>
        /// Counts the log lines that contain the text, for example three GoToSubscriptionMenu lines
        /// after the third visit to that menu.
        /// </summary>
        private static int Count(Game game, string text) => game.Log.Count(line => line.Contains(text));

        /// <summary>
        /// True while a SceneTransitioner object exists.
        /// </summary>
        private static bool Moving => Object.FindObjectOfType<SceneTransitioner>() != null;

        /// <summary>A second of frames, for what must not happen.</summary>
        private static void Settle() => EngineHost.RunUntil(() => false, 1f);

        /// <summary>Presses a button once the transition is over, not one of the scene it leaves.</summary>
        private static void Press(Game game, string name)
        {
            game.Until(() => !Moving, "the transition");
            game.Click(name);
        }

        /// <summary>
        /// The local-network value stands for being online.
        /// </summary>
        private static void Offline(bool offline) => Application.internetReachability =
            offline ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// Requests are queued in subscription order and shown one at a time. Traced answers:
        /// First's Ok gives true and Second's Ok gives true. Third is disposed while queued and
        /// never shows. Fourth is disposed while shown and gives nothing. Fifth's Cancel gives
        /// false, and the closed browser gives ClosedByUser.
        /// </summary>
        [Fact]
        public void DialogsShowWhenSubscribedAnswerInTurnAndHideWhenAnsweredOrDisposed()
        {
            using var game = new Game().StartAsGuest();
            var dialogs = game.Manager.UserDialogManager;
            var answers = new List<object>();
            IDisposable Ask<T>(IObservable<T> request) => request.Subscribe(r => answers.Add(r));
            // The first alert is only requested here. A second of frames shows no message, so
            // nothing is shown before a subscription.
            var first = dialogs.RequestAlert("First", "OK");
            Settle();
            Assert.Null(game.Text("Message"));
            Ask(first);
            Ask(dialogs.RequestAlert("Hello", "Second", "Fine"));
            var third = Ask(dialogs.RequestChoice("Pick", "Third", "Yes", "No"));
            var fourth = Ask(dialogs.RequestChoice(null, "Fourth", "Yes", "No", false));
            Ask(dialogs.RequestCancellableAlert("Fifth", "Buy"));
            game.Until(() => game.Text("Message") == "First", "the first alert");
            // An alert without a title has no Title text and no Cancel button.
            Assert.Null(game.Text("Title") ?? (object)game.Button("Cancel"));
            third.Dispose();
            game.Click("Ok");
            game.Until(() => game.Text("Message") == "Second", "the second alert");
            Assert.Equal(("Hello", "Fine"), (game.Text("Title"), game.Text("OkLabel")));
            game.Click("Ok");
            game.Until(() => game.Text("Message") == "Fourth", "the choice");
            // Disposing the dialog on screen takes it down and lets the next one show.
            fourth.Dispose();
            game.Until(() => game.Text("Message") == "Fifth", "the cancellable alert");
            game.Click("Cancel");
            game.Until(() => game.Text("Message") == null, "the alert hidden");

            var closed = false;
            // The browser dialog completes once it is closed, and that completion sets closed.
            dialogs.RequestBrowserDialog("about:help").Subscribe(r => answers.Add(r), () => closed = true);
            Press(game, "Done");
            game.Until(() => closed && game.Button("Done") == null, "the browser closed");
            Assert.Equal(new object[] { true, true, false, BrowserDialogResult.ClosedByUser }, answers);
            Assert.True(game.Logged("Application.OpenURL: about:help") && game.Logged("Browser Dialog Shown"));
        }

        /// <summary>
        /// Traced list: Close adds close. A gate without Close passes after two presses of its
        /// first colour and adds pass. The next gate is skipped as already passed. After GoToGame
        /// the gate shows again, and Close adds close. After the student pass deep link the gate is
        /// skipped, and for alice, who holds the coupon, it is skipped too.
        /// </summary>
        [Fact]
        public void ParentGateRunsTheChosenActionAndIsSkippedAfterAPassARedeemOrForStudentPass()
        {
            using var game = new Game().StartAsGuest();
            var done = new List<string>();
            void Gate(bool close = true) => game.Manager.GoTroughParentGate(() => done.Add("pass"), () => done.Add("close"), close);
            Gate();
            Press(game, "Close");
            Gate(false);
            game.Until(() => game.Text("Instruction") != null && game.Button("Close") == null, "the gate without close");
            // Reads the first colour named after press in the instruction, up to the first comma.
            var first = game.Text("Instruction").Split("press ")[1].Split(',')[0];
            game.Click(first);
            game.Click(first);
            game.PassParentGate();
            Gate();
            game.Manager.GoToGame();
            Gate();
            Press(game, "Close");
            EngineHost.OpenDeepLink("tellarel://studentpass/enroll?code=K1");
            Gate();

            game.StartAsGuest();
            var token = game.SignInOnTheWeb();
            var alice = game.Backend.FindUserByUsername("alice").Uuid;
            // The feature and a 30-day student pass coupon are granted before the login, so alice
            // arrives holding them.
            game.Backend.GrantFeature(alice, "tellarel_game");
            game.Backend.GrantStudentPassCoupon(alice, "tellarel_game", "K2", DateTime.UtcNow.AddDays(30));
            Assert.Null(game.Await(game.Manager.LoginService.LoginWithBrowserToken(token)));
            Gate();
            Assert.Equal(new[] { "close", "pass", "pass", "close", "pass", "pass" }, done);
        }

        /// <summary>
        /// The locked popup gives each subscriber false for Cancel and true for Ok, and logs
        /// Dismiss or Buy. The free-play popup runs the buy action on Ok and the free action on
        /// Cancel. With no actions given, its Ok leads to the subscription menu.
        /// </summary>
        [Fact]
        public void GamePopupsLogTheChoiceAndGoToTheSubscriptionMenuOrTheGivenAction()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            var locked = new List<bool>();
            var popup = manager.ShowLockedForTrialPopup();
            popup.Subscribe(locked.Add);
            game.Click("Cancel");
            // A second subscription to the same popup gets its own answer.
            popup.Subscribe(locked.Add);
            game.Click("Ok");
            game.Until(() => Count(game, "GoToSubscriptionMenu") == 2, "the subscription menu");
            Assert.Equal(new[] { false, true }, locked);
            Assert.True(game.Logged("Locked Popup {Click Dismiss=True}") && game.Logged("Locked Popup {Click Buy=True}"));

            var chosen = new List<string>();
            manager.ShowFreeplayInfoPopup(() => chosen.Add("buy"), () => chosen.Add("free"));
            Press(game, "Ok");
            manager.ShowFreeplayInfoPopup(() => chosen.Add("buy"), () => chosen.Add("free"));
            game.Until(() => game.Text("CancelLabel") == "Continue the free trial", "the free-play popup");
            game.Click("Cancel");
            manager.ShowFreeplayInfoPopup();
            game.Click("Ok");
            game.Until(() => Count(game, "GoToSubscriptionMenu") == 3, "the subscription menu");
            Assert.Equal(new[] { "buy", "free" }, chosen);
        }

        /// <summary>
        /// Free play starts without the intro flow. While offline, the subscription menu shows a
        /// no-connection alert and no Login button. Back online, Ok lets the menu show the Game
        /// button. A login skipped at the choice keeps free play. After alice logs in, the game
        /// opens as a one-time purchase once she holds the game feature.
        /// </summary>
        [Fact]
        public void SubscriptionMenuWaitsForTheNetworkAndSendsOnlyUsersWithAccessToTheGame()
        {
            using var game = new Game();
            game.EditSettings(settings => settings.Replace("\"none\"", "\"freeplayWithoutIntroFlow\""));
            game.Start().Until(() => game.Logged("Start game session"), "free play");
            var manager = game.Manager;
            void OfflineMenu()
            {
                Offline(true);
                manager.GoToSubscriptionMenu();
                game.Until(() => game.Text("Message") == manager.LocalizeText("not_connected_to_internet"), "the no-connection alert");
                Assert.Null(game.Button("Login"));
                Offline(false);
                game.Click("Ok");
                game.Until(() => game.Button("Game") != null, "the game offered to free play");
            }

            // A skipped login keeps free play.
            OfflineMenu();
            // Entering the subscription menu tears the free-play session down.
            Assert.True(game.Logged("Tear down game session"));
            game.Click("LoginOrSignup");
            game.PassParentGate();
            Press(game, "Cancel");
            game.Until(() => Count(game, "GoToGame accessType") == 2, "the game");

            // After a login only paid access opens the game.
            OfflineMenu();
            game.Click("Login");
            game.PassParentGate();
            // The menu comes back after the login, now with a real account.
            game.Until(() => Count(game, "GoToSubscriptionMenu") == 3, "the menu again");
            Assert.False(manager.Session.Data.IsStubUser);
            game.Backend.GrantFeature(game.Backend.FindUserByUsername("alice").Uuid, "tellarel_game");
            Press(game, "Login");
            // Declining the stored account still reaches the game, which is now a paid one.
            Press(game, "DontUseAccount");
            game.Until(() => game.Logged("GoToGame accessType:OneTimePurchase"), "the paid game");

            // A real account choosing LoginOrSignup goes straight to the game.
            manager.GoToSubscriptionMenu();
            Press(game, "LoginOrSignup");
            game.Until(() => Count(game, "GoToGame accessType:OneTimePurchase") == 2, "the game again");
        }

        /// <summary>
        /// A profile is added so the menu has a choice. Close plays the automatic profile. Going
        /// into the menu needs the gate, and a guest is first asked to sign up with Ok before
        /// picking Anna. Opening the menu from a running game quits that game's session.
        /// </summary>
        [Fact]
        public void ProfileMenuBehindTheGateStartsTheChosenProfileOrLogsOutAfterConfirming()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            ((SyncProfileManager)manager.ProfileManager).Add(new Profile("anna", "Anna"));
            manager.GoToProfileMenu();
            Press(game, "Close");
            game.Until(() => game.Logged("Start game session for profile auto"), "the game");

            // A guest signs up first.
            manager.GoToProfileMenu();
            game.PassParentGate();
            Press(game, "Ok");
            Press(game, "Anna");
            game.Until(() => game.Logged("Start game session for profile anna"), "anna's game");

            manager.GoToProfileMenu();
            game.PassParentGate();
            Assert.True(game.Logged("Quit game session for profile anna"));
            Press(game, "Logout");
            game.Until(() => game.Text("Message")?.Contains("alice") == true, "the confirmation");
            game.Click("Cancel");
            // Offline, every logout attempt fails.
            Offline(true);
            // Without a force logout, a logout that failed is thrown to the caller.
            Assert.IsType<LoginAccessException>(game.Await(manager.LoginAccessController.LogoutWithUserDialog(manager.UserDialogManager, "alice", allowedRetries: 0),
                () => game.Button("Ok")?.onClick.Invoke()));
            // The failed logout leaves alice signed in.
            Assert.True(manager.LoginAccessController.LoggedIn);
            // Through the menu, the failure becomes a Retry prompt and then a force-logout prompt.
            // Back online, the force-logout Ok logs out, goes to the intro and clears every
            // profile.
            Press(game, "Logout");
            game.Click("Ok");
            game.Until(() => game.Text("OkLabel") == "Retry", "the retry prompt");
            game.Click("Ok");
            game.Until(() => game.Text("Title") == "Log out anyway?", "the force-logout prompt");
            Offline(false);
            game.Click("Ok");
            game.Until(() => game.Logged("GoToTellaRelIntro"), "the intro");
            Assert.Equal(0, manager.ProfileManager.Count);

            // Signed in again from the device's accounts; the spinner shows while logging out.
            Press(game, "Continue");
            // Continue uses alice's account kept on the device.
            game.Until(() => manager.LoginAccessController.LoggedIn, "alice again");
            var shown = false;
            // The action runs during the await and sets shown if the Busy spinner text ever
            // appears.
            Assert.Null(game.Await(manager.LoginAccessController.LogoutWithSpinner(manager.Spinner), () => shown |= game.Text("Busy") != null));
            Assert.True(shown);
            // A second logout, with no one signed in, fails with a LoginException, and the spinner
            // is gone afterwards.
            Assert.IsType<LoginException>(game.Await(manager.LoginAccessController.LogoutWithSpinner(manager.Spinner)));
            Assert.Null(game.Text("Busy"));
        }

        /// <summary>
        /// Pausing never opens the quick menu. Resuming opens it over the Game scene only with two
        /// profiles, no other menu loaded and OnFocusEnabled on. Trace: one profile, no. With the
        /// student pass menu loaded, no. Once it is unloaded, yes, and again after Back. Picking
        /// Anna starts her session. Picking Anna again while she plays closes the menu without a
        /// second session.
        /// </summary>
        [Fact]
        public void QuickProfileMenuOpensOnResumeInAGameWithTwoProfilesAndSwitchesProfile()
        {
            using var game = new Game().StartAsGuest();
            var profiles = (SyncProfileManager)game.Manager.ProfileManager;
            profiles.Add(new Profile("anna", "Anna"));
            // An empty Game scene is enough, since the test only needs it to be loaded.
            EngineHost.RegisterScene("Game", () => { });
            void Play()
            {
                SceneManager.LoadSceneAsync("Game");
                // Waits until neither menu scene is loaded, so Resume starts from the bare game.
                game.Until(() => !game.SceneLoaded("TellaRelQuickGameMenu") && !game.SceneLoaded("TellaRelSubscriptionMenu"), "the game scene");
            }

            void Resume(bool opens)
            {
                EngineHost.Pause(true);
                Settle();
                Assert.False(game.SceneLoaded("TellaRelQuickGameMenu"));
                EngineHost.Pause(false);
                Settle();
                Assert.Equal(opens, game.SceneLoaded("TellaRelQuickGameMenu") && game.SceneLoaded("Game"));
            }

            Play();
            Resume(false);
            profiles.Add(new Profile("ben", "Ben"));
            game.Manager.GoToStudentPassMenu();
            Resume(false);
            SceneManager.UnloadSceneAsync("RalvaniaStudentPassMenu");
            Resume(true);
            Press(game, "Back");
            Resume(true);
            Press(game, "Anna");
            game.Until(() => game.Logged("Start game session for profile anna"), "anna's game");
            Play();
            Resume(true);
            Press(game, "Anna");
            game.Until(() => !game.SceneLoaded("TellaRelQuickGameMenu"), "the quick menu closed");
            Assert.Equal(1, Count(game, "Start game session for profile anna"));

            game.EditSettings(settings => settings.Replace("OnFocusEnabled\": true", "OnFocusEnabled\": false"));
            game.StartAsGuest();
            Play();
            Resume(false);
        }

        /// <summary>
        /// No frames run between GoToAppsHubMenu and the asserts, so the call itself must force
        /// landscape left with portrait rotation off and create the spinner view.
        /// </summary>
        [Fact]
        public void AppsHubTransitionForcesLandscapeFirstAndShowsTheSpinnerWhileItLoads()
        {
            using var game = new Game().StartAsGuest();
            Screen.orientation = ScreenOrientation.Portrait;
            game.Manager.GoToAppsHubMenu();
            Assert.Equal((ScreenOrientation.LandscapeLeft, false), (Screen.orientation, Screen.autorotateToPortrait));
            Assert.Contains(Object.FindObjectsOfType<View>(), view => view.name == "TransitionSpinner");
            game.Until(() => game.SceneLoaded("TellaRelAppsHub") && !game.SceneLoaded("TellaRelSubscriptionMenu") && !Moving, "the apps hub");

            // A cancelled or failed transition is taken down too.
            var cancel = new CancellationTokenSource();
            // One load cancels its own token and the other throws. Moving must still become false,
            // so the transitioner is taken down in both cases.
            SceneTransitioner.Start((token, progress) => { cancel.Cancel(); return UniTask.CompletedTask; }, cancel.Token);
            SceneTransitioner.Start((token, progress) => throw new InvalidOperationException("no scene"));
            game.Until(() => !Moving, "the transitions to end");
        }

        [Fact]
        public void ParentGateScreenCompletesWhenPassedAndItsCloseButtonGoesToTheGame()
        {
            // Builds the ParentGateScreen scene in code and wires every part by field name with
            // SetField. The parts are a controller, a view that starts inactive, three coloured
            // ParentGateButtons each wrapping a Button and four Images, an instruction text and a
            // Close button.
            using var game = new Game().StartAsGuest();
            T Add<T>(Component parent, string name) where T : Component
            {
                var node = new GameObject(name);
                node.transform.SetParent(parent.transform);
                return node.AddComponent<T>();
            }
            ParentGateController screen = null;
            EngineHost.RegisterScene("ParentGateScreen", () =>
            {
                screen = new GameObject("Screen").AddComponent<ParentGateController>();
                var view = Add<ParentGateView>(screen, "ParentGate");
                view.gameObject.SetActive(false);
                var buttons = new[] { "Blue", "Red", "Green" }.Select(name =>
                {
                    var button = Add<Button>(view, name);
                    var gateButton = button.gameObject.AddComponent<ParentGateButton>();
                    EngineHost.SetField(gateButton, "button", button);
                    foreach (var image in new[] { "shape", "background", "embossShadow", "embossHighlight" })
                    {
                        EngineHost.SetField(gateButton, image, Add<Image>(button, image));
                    }
                    return gateButton;
                }).ToArray();
                EngineHost.SetField(view, "instruction", Add<Text>(view, "Instruction"));
                EngineHost.SetField(view, "closeButton", Add<Button>(view, "Close"));
                EngineHost.SetField(view, "buttons", buttons);
                EngineHost.SetField(screen, "screen", view);
            });
            SceneManager.LoadSceneAsync("ParentGateScreen", LoadSceneMode.Additive);
            game.Until(() => screen != null, "the screen");

            var completed = false;
            // The observable from Launch emits once the gate is passed.
            screen.Launch(game.Manager, new ParentGateScreenLaunchData(true)).Subscribe(_ => completed = true);
            game.PassParentGate();
            game.Until(() => completed, "the completed gate");

            screen.Launch(game.Manager, new ParentGateScreenLaunchData(true));
            // Close on a launched screen goes to the game, which starts a game session.
            game.Click("Close");
            game.Until(() => game.Logged("Start game session"), "the game");
        }
    }
}
