/*
 * Checks the platform-facing parts of the game: which browser plugin or URL call sign-in and
 * logout use on Android and iOS, the call sequences of the Android plugins, the STAGE rewrite of
 * backend endpoints, localized texts, the startup locale, app hub deep links, Unix-millisecond
 * dates and game orientation. Platform and editor flags are static Application members that the
 * tests set directly, often in the start callbacks so they are in place before the game starts.
 * Recorded AndroidJavaObject calls are read back through Calls as member(args) strings.
 */
using System;
using System.Linq;
using TellaRel;
using TellaRel.BrowserDialog;
using TellaRel.Hub;
using TellaRel.Runtime.Login.Utilities;
using TellaRel.Service;
using UniRx;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using VALROVIA.Backend.Browser;
using Xunit;

namespace Security.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// Keeps only the calls aimed at the named plugin class and writes each one as
        /// member(args), with any Java object argument written as activity, for example
        /// showWebView(activity,a,False).
        /// </summary>
        private static string[] Calls(string plugin = "AndroidBrowserWithGoogleSignIn") => AndroidJavaObject.Calls
            .Where(c => c.target.EndsWith("browser." + plugin))
            .Select(c => c.member + "(" + string.Join(",", c.args.Select(a => a is AndroidJavaObject ? "activity" : a)) + ")")
            .ToArray();

        [Fact]
        public void SignInAndLogoutUseTheBrowserOfThePlatform()
        {
            using var game = new Game();
            game.EditSettings(s => s.Replace("SystemBrowser", "FullScreen"));
            game.StartAsGuest(() =>
            {
                Application.isEditor = false;
                Application.platform = RuntimePlatform.Android;
            });
            var controller = game.Manager.LoginAccessController;

            // Android, full screen: the plugin's web view, activity first.
            controller.AttemptAuthenticate();
            // The exact sequence: the activity is handed over, the instance is fetched, and then
            // the authorize URL is shown with True.
            Assert.Matches(@"^mainActivity\(activity\) getInstance\(\) showWebView\(http://127\.0\.0\.1:\d+/oauth/authorize\?.*,True\)$", string.Join(" ", Calls()));
            // Calls()[2] is the showWebView entry. Its state value ends at & or at the comma
            // before the True argument.
            EngineHost.OpenDeepLink("tellarel://oauth/callback?error=access_denied&state=" + Calls()[2].Split("state=")[1].Split('&', ',')[0]);
            // The error callback closes the web view.
            game.Until(() => Calls().Last() == "closeWebView()", "the close");

            // Logout clears the web view and ends the web session in the system browser.
            Assert.Null(game.Await(controller.Logout()));
            Assert.Equal("clearBrowsingData()", Calls().Last());
            Assert.True(game.Logged("Application.OpenURL: " + game.Backend.BaseUrl + "/oauth/logout"));

            // iOS: Safari, for sign-in and the browser dialog.
            Application.platform = RuntimePlatform.IPhonePlayer;
            controller.AttemptAuthenticate();
            Assert.True(game.Logged("Application.OpenURL: " + game.Backend.BaseUrl + "/oauth/authorize?"));
            BrowserDialogResult? result = null;
            game.Manager.UserDialogManager.RequestBrowserDialog("tellarel://h").Subscribe(r => result = r);
            Assert.True(game.Logged("Application.OpenURL: tellarel://h"));
            game.Click("Done");
            // Done closes the dialog with ClosedByUser, and both the shown and the closed events
            // are logged.
            Assert.Equal(BrowserDialogResult.ClosedByUser, result);
            Assert.True(game.Logged("event: Browser Dialog Shown") && game.Logged("event: Browser Dialog Closed"));
        }

        /// <summary>
        /// Resets the engine so only this test's calls are recorded. The Chrome Custom Tabs plugin
        /// fetches its instance for each call and receives the activity inside showWebView.
        /// </summary>
        [Fact]
        public void AndroidPluginsTakeTheArgumentsTheirCodeBuilds()
        {
            EngineHost.Reset();
            var tabs = new AndroidBrowserChromeCustomTabs();
            tabs.OpenURL("a", false, true);
            tabs.Dismiss();
            Assert.Equal(new[] { "getInstance()", "showWebView(activity,a,False)", "getInstance()", "closeWebView()" }, Calls("AndroidChromeCustomTabs"));

            // Notices and escape reach only a shown web view.
            var browser = new AndroidBrowserWithGoogleSignIn();
            // With these flags, OpenURL makes no plugin call, and the token notice that follows is
            // dropped as well.
            browser.OpenURL("c", true, false);
            browser.NotifyGoogleAuthToken("token", "anna");
            Assert.Empty(Calls());
            browser.OpenURL("d", false, true);
            browser.NotifyGoogleAuthToken("token", "anna");
            browser.NotifyGoogleAuthError("cancelled");
            browser.EscapeKeyPressed();
            // The second opening does use the web view, and only then do the notices and escape
            // reach it. The setup calls are filtered out before comparing.
            Assert.Equal(new[] { "showWebView(d,False)", "notifyGoogleAuthToken(token,anna)", "notifyGoogleAuthError(cancelled)", "escapeKeyPressed()" },
                Calls().Except(new[] { "mainActivity(activity)", "getInstance()" }));
        }

        /// <summary>
        /// Endpoints point at api.ralvania.it. The PROD JSON is taken before STAGE is set, and
        /// STAGE is then set twice. Split count minus one gives the number of hosts, for example 14
        /// pieces for 13. All 13 read ralvania-STAGE afterwards, so the second set did not rewrite
        /// them again.
        /// </summary>
        [Fact]
        public void StageRewritesEveryEndpointOnceAndDevicesPickTheFullScreenBrowser()
        {
            using var game = new Game();
            game.EditSettings(s => s.Replace("127.0.0.1:" + game.Backend.Port, "api.ralvania.it").Replace("SystemBrowser", "FullScreen"));
            string prod = null;
            game.Start(beforeLoad: () =>
            {
                // Offline, so the start sends nothing to the rewritten hosts.
                Application.internetReachability = NetworkReachability.NotReachable;
                var backend = Resources.Load<TellaRelProductSettings>("TellaRelProductSettings").BackendSettings;
                backend.BackendEnvironment = BackendEnvironment.PROD;
                prod = JsonUtility.ToJson(backend);
                backend.BackendEnvironment = BackendEnvironment.STAGE;
                backend.BackendEnvironment = BackendEnvironment.STAGE;
            });
            // game.Manager is tested as a bool, which is false until a manager exists.
            game.Until(() => game.Manager && game.Manager.Initialized, "the start");
            var settings = game.Manager.BackendSettings;
            Assert.Equal(13, prod.Split("//api.ralvania.it/").Length - 1);
            Assert.Equal(13, JsonUtility.ToJson(settings).Split("//api.ralvania-STAGE.it/").Length - 1);

            // In the editor the full-screen browser is off. As an Android player it is on, and on
            // iOS it is off again.
            Assert.False(settings.UseFullScreenBrowser());
            Application.isEditor = false;
            Application.platform = RuntimePlatform.Android;
            Assert.True(settings.UseFullScreenBrowser());
            Application.platform = RuntimePlatform.IPhonePlayer;
            Assert.False(settings.UseFullScreenBrowser());
        }

        [Fact]
        public void TextsComeFromTheTellaRelTableWithTheirArguments()
        {
            using var game = new Game().StartAsGuest();
            var manager = game.Manager;
            // The argument fills the instruction's placeholder.
            Assert.Equal("Grown-ups only: press Red in this order.", manager.LocalizeText("parent_gate_instruction", "Red"));
            var logout = manager.LoginAccessController.LogoutWithUserDialog(manager.UserDialogManager, "Anna");
            string shown = null;
            // Cancel on the logout confirmation ends the call with OperationCanceledException. The
            // ??= keeps the texts from the first frame in which they are read.
            Assert.IsType<OperationCanceledException>(game.Await(logout, () =>
            {
                shown ??= game.Text("OkLabel") + ": " + game.Text("Message");
                game.Button("Cancel")?.onClick.Invoke();
            }));
            Assert.Equal("Log out: You are signed in as Anna. Do you want to log out?", shown);

            // A known ISO code gives its symbol. An unknown one gives an empty string and a log
            // line.
            Assert.Equal("€", LocalizationUtility.GetCurrencySymbol("EUR"));
            Assert.Equal("", LocalizationUtility.GetCurrencySymbol("XYZ"));
            Assert.True(game.Logged("can't find regionInfo for ISOCurrencySymbol:XYZ"));
        }

        [Fact]
        public void StartupLocaleIsCultureThenLanguageThenRegionThenSystemLanguage()
        {
            using var game = new Game();
            // Restarts the game with the given system language and extra locales. The log is
            // cleared first so the wait sees this start's locale line and not an earlier one.
            string Select(SystemLanguage language, params string[] codes)
            {
                game.Log.Clear();
                game.Start(beforeLoad: () =>
                {
                    Application.isEditor = false;
                    Application.systemLanguage = language;
                    LocalizationSettings.AvailableLocales.Locales.AddRange(codes.Select(Locale.CreateLocale));
                });
                game.Until(() => game.Logged("LocalizationProvider selected locale"), "the locale");
                return LocalizationUtility.GetApplicationLanguageCode();
            }

            // Traced results: Portuguese with pt-PT and pt picks pt. Adding pt-BR picks pt-BR,
            // whose iTunes code is lower case. Norwegian picks nb-NO over no when both exist, and
            // no otherwise. German with only fr falls back to en.
            Assert.Equal("pt", Select(SystemLanguage.Portuguese, "pt-PT", "pt"));
            Assert.Equal("pt-BR", Select(SystemLanguage.Portuguese, "pt-PT", "pt", "pt-BR"));
            Assert.Equal("pt-br", LocalizationUtility.GetItunesLanguageCodeForSelectedLocale());
            Assert.Equal("nb-NO", Select(SystemLanguage.Norwegian, "no", "nb-NO"));
            Assert.Equal("no", Select(SystemLanguage.Norwegian, "no"));
            Assert.Equal("en", Select(SystemLanguage.German, "fr"));
        }

        [Fact]
        public void AppItemsLinkByBundleIdOrPackageName()
        {
            EngineHost.Reset();
            // Before the platform is set to Android, the deep link is the iOS bundle id plus ://,
            // and on Android it is the package name plus ://. Once a deep link is set, the
            // installed check uses the package name on Android and the deep link's scheme on iOS.
            var item = JsonUtility.FromJson<AppHubItem>("{\"iOSBundleId\":\"ios.math\",\"androidPackageName\":\"android.math\"}");
            Assert.Equal("ios.math://", item.DeepLink);

            Application.platform = RuntimePlatform.Android;
            Assert.Equal("android.math://", item.DeepLink);
            item.DeepLink = "math://open";
            Assert.Equal("android.math", item.AppInstalledComparisonString);
            Application.platform = RuntimePlatform.IPhonePlayer;
            Assert.Equal("math", item.AppInstalledComparisonString);
        }

        [Fact]
        public void DatesConvertToAndFromUnixMilliseconds()
        {
            // 2024-02-29 00:00 UTC is 1709164800 s. Adding 12:30:15 gives 1709209815 s, and the
            // 250 ms make 1709209815250. The conversion back gives local time.
            var date = new DateTime(2024, 2, 29, 12, 30, 15, 250, DateTimeKind.Utc);
            Assert.Equal(1709209815250, date.ToUnixTimestampMilliseconds());
            Assert.Equal(date.ToLocalTime().ToString("o"), 1709209815250L.UnixTimeStampToDateTime().ToString("o"));
        }

        /// <summary>
        /// By default the game forces landscape left and turns off portrait rotation. With the
        /// orientation flags true it auto-rotates, with upside-down portrait allowed. With the
        /// Complete flag false, the orientation is left as it was.
        /// </summary>
        [Fact]
        public void GameStartAppliesTheOrientationSettings()
        {
            using var game = new Game().StartAsGuest();
            Screen.orientation = ScreenOrientation.Portrait;
            game.Manager.GoToGame();
            Assert.Equal(ScreenOrientation.LandscapeLeft, Screen.orientation);
            Assert.False(Screen.autorotateToPortrait || Screen.autorotateToPortraitUpsideDown);

            game.EditSettings(s => s.Replace("Orientation\": false", "Orientation\": true"));
            game.StartAsGuest().Manager.GoToGame();
            Assert.Equal(ScreenOrientation.AutoRotation, Screen.orientation);
            Assert.True(Screen.autorotateToPortraitUpsideDown);

            game.EditSettings(s => s.Replace("Complete\": true", "Complete\": false"));
            game.StartAsGuest();
            Screen.orientation = ScreenOrientation.Portrait;
            game.Manager.GoToGame();
            Assert.Equal(ScreenOrientation.Portrait, Screen.orientation);
        }
    }
}
