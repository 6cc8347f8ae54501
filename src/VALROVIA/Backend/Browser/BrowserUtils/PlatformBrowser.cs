using UnityEngine;

namespace VALROVIA.Backend.Browser.BrowserUtils
{
    /// <summary>
    /// The browser of the platform the app runs on: the native plugins on Android and iOS, the
    /// device's own browser elsewhere.
    /// </summary>
    public static class PlatformBrowser
    {
        private static IBrowser browser;
        private static RuntimePlatform browserPlatform;

        /// <summary>
        /// One instance per platform, because the Android browser remembers whether it opened
        /// fullscreen; null where the device's browser is used.
        /// </summary>
        private static IBrowser Browser
        {
            get
            {
                if (browser == null || browserPlatform != Application.platform)
                {
                    browserPlatform = Application.platform;
                    switch (browserPlatform)
                    {
                        case RuntimePlatform.Android:
                            browser = new AndroidBrowserWithGoogleSignIn();
                            break;
                        case RuntimePlatform.IPhonePlayer:
                            browser = new IOSBrowserWithGoogleSignIn();
                            break;
                        default:
                            browser = null;
                            break;
                    }
                }

                return browser;
            }
        }

        public static void OpenURL(string url, bool autoClose, bool fullscreen)
        {
            var current = Browser;
            if (current == null)
            {
                Application.OpenURL(url);
                return;
            }

            current.OpenURL(url, autoClose, fullscreen);
        }

        /// <summary>
        /// The device's own browser is not the app's to close, so this only reaches the plugins.
        /// </summary>
        public static void Dismiss()
        {
            Browser?.Dismiss();
        }

        public static void ClearBrowsingData()
        {
            Browser?.ClearBrowsingData();
        }
    }
}
