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
    /// <summary>
    /// The scenes' content and the SceneTransitioner prefab as the editor would have saved them.
    /// Views start hidden; their controllers show them. Texts and buttons carry short names,
    /// which the console prints and `click` takes.
    /// </summary>
    public static class Scenes
    {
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
            var root = Node("TellaRelManager").transform;
            var manager = root.gameObject.AddComponent<TellaRelManager>();
            root.gameObject.AddComponent<TellaRelBootstrap>();
            var unaffectedScenes = ScriptableObject.CreateInstance<QuickMenuLauncherUnaffectedScenes>();
            unaffectedScenes.scenes = new List<string>();
            Set(root.gameObject.AddComponent<QuickGameProfileMenuLauncher>(), ("tellaRelUnaffectedScenes", unaffectedScenes));
            root.gameObject.AddComponent<LoginAccessCrashReporterMetadata>();
            Set(manager,
                ("spinnerView", Spinner(root)),
                ("userDialogManager", UserDialogs(root)));

            var intro = Node("TellaRelIntro").AddComponent<TellaRelIntroController>();
            Set(intro, ("loadingScreen", LoadingScreen(intro)));
        }

        private static void BuildLoginMenu()
        {
            var menu = Node("TellaRelLoginMenu").AddComponent<TellaRelLoginMenuController>();

            var (login, loginView) = AddScreen<LoginScreenController, LoginScreenView>(menu, "Login");
            AddText(loginView, "Browser", "Sign in with the browser");
            Set(loginView,
                ("retryButton", Inactive(AddButton(loginView, "Retry"))),
                ("cancelButton", Inactive(AddButton(loginView, "CancelLogin"))),
                ("message", Inactive(AddText(loginView, "Error"))),
                ("spinner", Spinning(loginView, "LoginSpinner")));

            var (sharedLogin, sharedLoginView) = AddScreen<SharedLoginScreenViewController, SharedLoginScreenView>(menu, "SharedLogin");
            Set(sharedLoginView,
                ("continueButton", Inactive(AddButton(sharedLoginView, "Continue"))),
                ("dontUseAccountButton", Inactive(AddButton(sharedLoginView, "DontUseAccount"))),
                ("loggedInLabel", Inactive(AddText(sharedLoginView, "LoggedInAs", "Signed in on this device as"))),
                ("username", Inactive(AddText(sharedLoginView, "Username"))),
                ("spinner", Spinning(sharedLoginView, "SharedLoginSpinner")));

            Set(menu,
                ("loadingScreen", LoadingScreen(menu)),
                ("loginScreen", login),
                ("sharedLoginScreen", sharedLogin));
        }

        private static void BuildSubscriptionMenu()
        {
            var menu = Node("TellaRelSubscriptionMenu").AddComponent<TellaRelSubscriptionController>();
            var (subscription, view) = AddScreen<SubscriptionScreenController, SubscriptionScreenView>(menu, "Subscription");
            AddText(view, "Offer", "A subscription is needed to play.");
            Set(view,
                ("loginButton", AddButton(view, "Login")),
                ("loginOrSignupButton", AddButton(view, "LoginOrSignup")),
                ("gameButton", Inactive(AddButton(view, "Game"))));
            Set(menu,
                ("loadingScreen", LoadingScreen(menu)),
                ("subscriptionScreen", subscription));
        }

        private static void BuildGameMenu()
        {
            var menu = Node("TellaRelGameMenu").AddComponent<TellaRelProfileMenuController>();
            Set(menu,
                ("loadingScreen", LoadingScreen(menu)),
                ("gameProfileScreen", ProfileScreen(menu)));
        }

        private static void BuildQuickGameMenu()
        {
            var menu = Node("TellaRelQuickGameMenu").AddComponent<TellaRelQuickGameMenuController>();
            Set(menu,
                ("gameProfileScreen", ProfileScreen(menu)),
                ("goBackButton", AddButton(menu, "Back")));
        }

        private static GameObject BuildSceneTransitioner()
        {
            var transitioner = Node("SceneTransitioner").AddComponent<SceneTransitioner>();
            Set(transitioner, ("spinnerScreen", Spinning(transitioner, "TransitionSpinner")));
            return transitioner.gameObject;
        }

        private static SpinnerView Spinner(Component parent)
        {
            var spinner = Node("Spinner", parent).AddComponent<SpinnerView>();
            AddText(spinner, "Busy", "Please wait");
            return spinner;
        }

        private static UserDialogManager UserDialogs(Component parent)
        {
            var dialogs = Node("UserDialogs", parent).AddComponent<UserDialogManager>();

            var alert = AddDialog<AlertDialogProvider, AlertDialog>(dialogs, "Alert");
            var ok = AddButton(alert, "Ok");
            var cancel = AddButton(alert, "Cancel");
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
            Set(browser,
                ("closeButton", AddButton(browser, "Done")),
                ("spinnerScreen", Spinning(browser, "BrowserSpinner")));

            return dialogs;
        }

        private static ParentGateView ParentGate(Component parent)
        {
            var gate = AddView<ParentGateView>(parent, "ParentGate");
            Set(gate,
                ("instruction", AddText(gate, "Instruction")),
                ("closeButton", AddButton(gate, "Close")),
                ("buttons", new[] { "Blue", "Red", "Green" }.Select(color => AddParentGateButton(gate, color)).ToArray()));
            return gate;
        }

        private static ParentGateButton AddParentGateButton(Component parent, string name)
        {
            var button = AddButton(parent, name);
            var gateButton = button.gameObject.AddComponent<ParentGateButton>();
            Set(gateButton,
                ("button", button),
                ("shape", Node("Shape", button).AddComponent<Image>()),
                ("background", Node("Background", button).AddComponent<Image>()),
                ("embossShadow", Node("EmbossShadow", button).AddComponent<Image>()),
                ("embossHighlight", Node("EmbossHighlight", button).AddComponent<Image>()));
            return gateButton;
        }

        private static ProfileScreenController ProfileScreen(Component parent)
        {
            var (profiles, view) = AddScreen<ProfileScreenController, ProfileScreenView>(parent, "Profile");
            AddText(view, "Profiles", "Who is playing?");
            Set(view,
                ("profileButtons", Node("ProfileButtons", view).transform),
                ("logoutButton", AddButton(view, "Logout")));
            return profiles;
        }

        private static LoadingScreenController LoadingScreen(Component parent)
        {
            var loading = Node("LoadingScreen", parent).AddComponent<LoadingScreenController>();
            Set(loading, ("screen", Spinning(loading, "LoadingView")));
            return loading;
        }

        /// <summary>
        /// A screen's controller with its hidden view as a child.
        /// </summary>
        private static (TController, TView) AddScreen<TController, TView>(Component parent, string name)
            where TController : ScreenController where TView : View
        {
            var controller = Node(name + "Screen", parent).AddComponent<TController>();
            var view = AddView<TView>(controller, name + "View");
            Set(controller, ("screen", view));
            return (controller, view);
        }

        private static TDialog AddDialog<TProvider, TDialog>(Component parent, string name)
            where TProvider : Component where TDialog : View
        {
            var provider = Node(name + "Provider", parent).AddComponent<TProvider>();
            var dialog = AddView<TDialog>(provider, name + "Dialog");
            Set(provider, ("dialog", dialog));
            return dialog;
        }

        /// <summary>
        /// A hidden view with a "Loading" text.
        /// </summary>
        private static View Spinning(Component parent, string name)
        {
            var view = AddView<View>(parent, name);
            AddText(view, "Spinner", "Loading");
            return view;
        }

        private static T AddView<T>(Component parent, string name) where T : View
        {
            var view = Node(name, parent).AddComponent<T>();
            view.gameObject.SetActive(false);
            return view;
        }

        private static Text AddText(Component parent, string name, string text = "")
        {
            var label = Node(name, parent).AddComponent<Text>();
            label.text = text;
            return label;
        }

        private static Button AddButton(Component parent, string name)
        {
            return Node(name, parent).AddComponent<Button>();
        }

        /// <summary>
        /// For parts that their view's Start hides anyway, so they don't show for a frame.
        /// </summary>
        private static T Inactive<T>(T component) where T : Component
        {
            component.gameObject.SetActive(false);
            return component;
        }

        private static GameObject Node(string name, Component parent = null)
        {
            var node = new GameObject(name);
            if (parent != null)
            {
                node.transform.SetParent(parent.transform);
            }

            return node;
        }

        /// <summary>
        /// Sets serialized fields, as the editor does when it saves a scene.
        /// </summary>
        private static void Set(Component component, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields)
            {
                EngineHost.SetField(component, field, value);
            }
        }
    }
}
