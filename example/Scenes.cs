/*
 * Builds each scene of the example in code. Register hands EngineHost one builder per scene name
 * and one for the SceneTransitioner prefab. Each builder creates GameObjects, adds components and
 * fills their serialized fields through Set. The helpers nest every part under its parent and name
 * it, so the names the console shows come from here. Fields are filled by name, so each string
 * must match a field of the component it is set on.
 */
using System.Collections.Generic;
using System.Linq;
using DragonBox.Views.Spinners;
using TellaRel;
using TellaRel.BrowserDialog;
using TellaRel.GameProfiles;
using TellaRel.Login;
using TellaRel.Subscription;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace Example
{
    // The scenes' content and the SceneTransitioner prefab as the editor would have saved them. Views
    // start hidden; their controllers show them. Texts and buttons carry short names, which the
    // console prints and `click` takes.
    public static class Scenes
    {
        /// <summary>
        /// Must run before the first scene load; the apps hub and student pass scenes build
        /// nothing, so loading them gives an empty scene.
        /// </summary>
        public static void Register()
        {
            EngineHost.RegisterScene("TellaRelIntro", BuildIntro);
            EngineHost.RegisterScene("TellaRelLoginMenu", BuildLoginMenu);
            EngineHost.RegisterScene("TellaRelSubscriptionMenu", BuildSubscriptionMenu);
            EngineHost.RegisterScene("TellaRelGameMenu", BuildGameMenu);
            EngineHost.RegisterScene("TellaRelQuickGameMenu", BuildQuickGameMenu);
            EngineHost.RegisterScene("TellaRelAppsHub", () => { });
            EngineHost.RegisterScene("RalvaniaStudentPassMenu", () => { });
            EngineHost.RegisterPrefab("SceneTransitioner", BuildSceneTransitioner);
        }

        private static void BuildIntro()
        {
            // The spinner and the dialogs are children of the manager, which outlives every scene.
            var root = Node("TellaRelManager");
            // The bootstrap is added after the manager it fetches with GetComponent.
            var manager = root.AddComponent<TellaRelManager>();
            root.AddComponent<TellaRelBootstrap>();
            // The quick menu launcher gets an asset whose scene list is empty.
            var unaffectedScenes = ScriptableObject.CreateInstance<QuickMenuLauncherUnaffectedScenes>();
            unaffectedScenes.scenes = new List<string>();
            Set(root.AddComponent<QuickGameProfileMenuLauncher>(), ("tellaRelUnaffectedScenes", unaffectedScenes));
            root.AddComponent<LoginAccessCrashReporterMetadata>();
            // Arguments are evaluated before Set runs, so the spinner and dialog trees exist
            // before the fields point at them.
            Set(manager, ("spinnerView", Spinner(manager)), ("userDialogManager", UserDialogs(manager)));

            // The intro controller gets only a loading screen, which starts hidden like every
            // view.
            var intro = Node("TellaRelIntro").AddComponent<TellaRelIntroController>();
            Set(intro, ("loadingScreen", LoadingScreen(intro)));
        }

        private static void BuildLoginMenu()
        {
            var menu = Node("TellaRelLoginMenu").AddComponent<TellaRelLoginMenuController>();

            var (login, loginView) = AddScreen<LoginScreenController, LoginScreenView>(menu, "Login");
            AddText(loginView, "Browser", "Sign in with the browser");
            // Inside the hidden login view only the Browser text starts active; Retry,
            // CancelLogin, Error and the spinner start hidden too.
            Set(loginView,
                ("retryButton", Inactive(Add<Button>(loginView, "Retry"))),
                ("cancelButton", Inactive(Add<Button>(loginView, "CancelLogin"))),
                ("message", Inactive(AddText(loginView, "Error"))),
                ("spinner", Spinning(loginView, "LoginSpinner")));

            var (sharedLogin, sharedLoginView) = AddScreen<SharedLoginScreenViewController, SharedLoginScreenView>(menu, "SharedLogin");
            // Every shared login part starts hidden; the LoggedInAs label already carries its
            // text, while Username starts empty.
            Set(sharedLoginView,
                ("continueButton", Inactive(Add<Button>(sharedLoginView, "Continue"))),
                ("dontUseAccountButton", Inactive(Add<Button>(sharedLoginView, "DontUseAccount"))),
                ("loggedInLabel", Inactive(AddText(sharedLoginView, "LoggedInAs", "Signed in on this device as"))),
                ("username", Inactive(AddText(sharedLoginView, "Username"))),
                ("spinner", Spinning(sharedLoginView, "SharedLoginSpinner")));

            // The menu's fields point at the screen controllers, not at their views.
            Set(menu, ("loadingScreen", LoadingScreen(menu)), ("loginScreen", login), ("sharedLoginScreen", sharedLogin));
        }

        private static void BuildSubscriptionMenu()
        {
            var menu = Node("TellaRelSubscriptionMenu").AddComponent<TellaRelSubscriptionController>();
            var (subscription, view) = AddScreen<SubscriptionScreenController, SubscriptionScreenView>(menu, "Subscription");
            AddText(view, "Offer", "A subscription is needed to play.");
            // Login and LoginOrSignup start active; Game starts hidden, matching what
            // SubscriptionScreenView.Start does with it.
            Set(view,
                ("loginButton", Add<Button>(view, "Login")),
                ("loginOrSignupButton", Add<Button>(view, "LoginOrSignup")),
                ("gameButton", Inactive(Add<Button>(view, "Game"))));
            Set(menu, ("loadingScreen", LoadingScreen(menu)), ("subscriptionScreen", subscription));
        }

        private static void BuildGameMenu()
        {
            var menu = Node("TellaRelGameMenu").AddComponent<TellaRelProfileMenuController>();
            // The game menu has a loading screen and a profile screen but no back button.
            Set(menu, ("loadingScreen", LoadingScreen(menu)), ("gameProfileScreen", ProfileScreen(menu)));
        }

        private static void BuildQuickGameMenu()
        {
            var menu = Node("TellaRelQuickGameMenu").AddComponent<TellaRelQuickGameMenuController>();
            // Unlike the game menu, the quick menu has no loading screen, and its Back button is a
            // direct child of the menu node.
            Set(menu, ("gameProfileScreen", ProfileScreen(menu)), ("goBackButton", Add<Button>(menu, "Back")));
        }

        private static GameObject BuildSceneTransitioner()
        {
            // Unlike the scene builders, this builder returns its root object to EngineHost.
            var transitioner = Node("SceneTransitioner").AddComponent<SceneTransitioner>();
            Set(transitioner, ("spinnerScreen", Spinning(transitioner, "TransitionSpinner")));
            return transitioner.gameObject;
        }

        private static SpinnerView Spinner(Component parent)
        {
            var spinner = Add<SpinnerView>(parent, "Spinner");
            AddText(spinner, "Busy", "Please wait");
            return spinner;
        }

        private static UserDialogManager UserDialogs(Component parent)
        {
            // Each dialog sits under its own provider node below UserDialogs; the alert's OkLabel
            // and CancelLabel are children of their buttons, and all alert texts start empty.
            var dialogs = Add<UserDialogManager>(parent, "UserDialogs");

            var alert = AddDialog<AlertDialogProvider, AlertDialog>(dialogs, "Alert");
            var ok = Add<Button>(alert, "Ok");
            var cancel = Add<Button>(alert, "Cancel");
            Set(alert,
                ("title", AddText(alert, "Title")),
                ("message", AddText(alert, "Message")),
                ("okButton", ok),
                ("okLabel", AddText(ok, "OkLabel")),
                ("cancelButton", cancel),
                ("cancelLabel", AddText(cancel, "CancelLabel")));

            var parentsGate = AddDialog<ParentsGateDialogProvider, ParentsGateDialog>(dialogs, "ParentsGate");
            Set(parentsGate, ("parentGate", ParentGate(parentsGate)));

            var browser = AddDialog<BrowserDialogProvider, BrowserDialog>(dialogs, "Browser");
            Set(browser, ("closeButton", Add<Button>(browser, "Done")), ("spinnerScreen", Spinning(browser, "BrowserSpinner")));

            return dialogs;
        }

        private static ParentGateView ParentGate(Component parent)
        {
            var gate = AddView<ParentGateView>(parent, "ParentGate");
            // The three gate buttons are made in the order Blue, Red, Green and go into the
            // buttons array in that order.
            Set(gate,
                ("instruction", AddText(gate, "Instruction")),
                ("closeButton", Add<Button>(gate, "Close")),
                ("buttons", new[] { "Blue", "Red", "Green" }.Select(color => AddParentGateButton(gate, color)).ToArray()));
            return gate;
        }

        private static ParentGateButton AddParentGateButton(Component parent, string name)
        {
            // The Button and the ParentGateButton share one GameObject named after the color; the
            // four images are child nodes of it.
            var button = Add<Button>(parent, name);
            var gateButton = button.gameObject.AddComponent<ParentGateButton>();
            Set(gateButton,
                ("button", button),
                ("shape", Add<Image>(button, "Shape")),
                ("background", Add<Image>(button, "Background")),
                ("embossShadow", Add<Image>(button, "EmbossShadow")),
                ("embossHighlight", Add<Image>(button, "EmbossHighlight")));
            return gateButton;
        }

        private static ProfileScreenController ProfileScreen(Component parent)
        {
            var (profiles, view) = AddScreen<ProfileScreenController, ProfileScreenView>(parent, "Profile");
            AddText(view, "Profiles", "Who is playing?");
            // profileButtons is an empty node; ProfileScreenView.SetProfiles puts one button per
            // profile under it at run time.
            Set(view, ("profileButtons", Node("ProfileButtons", view).transform), ("logoutButton", Add<Button>(view, "Logout")));
            return profiles;
        }

        private static LoadingScreenController LoadingScreen(Component parent)
        {
            // Its screen field is a hidden Spinning view with a Loading text.
            var loading = Add<LoadingScreenController>(parent, "LoadingScreen");
            Set(loading, ("screen", Spinning(loading, "LoadingView")));
            return loading;
        }

        // A screen's controller with its hidden view as a child.
        private static (TController, TView) AddScreen<TController, TView>(Component parent, string name)
            where TController : ScreenController where TView : View
        {
            // For the name Login this makes LoginScreen with a hidden child LoginView and sets the
            // controller's screen field to that view.
            var controller = Add<TController>(parent, name + "Screen");
            var view = AddView<TView>(controller, name + "View");
            Set(controller, ("screen", view));
            return (controller, view);
        }

        private static TDialog AddDialog<TProvider, TDialog>(Component parent, string name)
            where TProvider : Component where TDialog : View
        {
            // For Alert this makes AlertProvider with a hidden child AlertDialog; the dialog is
            // returned, so callers fill the dialog's fields, not the provider's.
            var provider = Add<TProvider>(parent, name + "Provider");
            var dialog = AddView<TDialog>(provider, name + "Dialog");
            Set(provider, ("dialog", dialog));
            return dialog;
        }

        // A hidden view with a "Loading" text.
        private static View Spinning(Component parent, string name)
        {
            var view = AddView<View>(parent, name);
            // The Loading text itself stays active and shows once the view is activated.
            AddText(view, "Spinner", "Loading");
            return view;
        }

        private static T AddView<T>(Component parent, string name) where T : View
        {
            // Every view starts inactive, so it appears only when code activates it.
            return Inactive(Add<T>(parent, name));
        }

        private static Text AddText(Component parent, string name, string text = "")
        {
            var label = Add<Text>(parent, name);
            // Defaults to empty text, which DescribeScreen skips, so such labels stay off the
            // console until they get text.
            label.text = text;
            return label;
        }

        // For parts that their view's Start hides anyway, so they don't show for a frame.
        private static T Inactive<T>(T component) where T : Component
        {
            // Deactivating the GameObject hides its children as well, and the console's
            // FindObjectsOfType calls skip it.
            component.gameObject.SetActive(false);
            return component;
        }

        private static T Add<T>(Component parent, string name) where T : Component
        {
            // Each component gets its own child GameObject carrying the given name.
            return Node(name, parent).AddComponent<T>();
        }

        private static GameObject Node(string name, Component parent = null)
        {
            var node = new GameObject(name);
            // Without a parent the node becomes a root object of the scene being built.
            if (parent != null)
            {
                node.transform.SetParent(parent.transform);
            }

            return node;
        }

        // Sets serialized fields, as the editor does when it saves a scene.
        private static void Set(Component component, params (string field, object value)[] fields)
        {
            // Fields are set in the order given, each through EngineHost.SetField.
            foreach (var (field, value) in fields)
            {
                EngineHost.SetField(component, field, value);
            }
        }
    }
}
