using UnityEngine;

namespace VALROVIA.Backend.OAuth
{
    [CreateAssetMenu(fileName = "OAuthSettings", menuName = "Studio Tools/OAuthSettings", order = 2)]
    public class OAuthSettings : ScriptableObject
    {
        public enum IOSBrowserSettings
        {
            Dialog,
            FullScreen
        }

        public enum AndroidBrowserSettings
        {
            SystemBrowser,
            FullScreen
        }

        public string authorizationEndpoint;
        public string tokenEndpoint;
        public string revokeTokenEndpoint;
        public string sessionDestructionEndpoint;
        public string clientId;
        public string redirectUri;
        public IOSBrowserSettings iOSBrowserSettings;
        public AndroidBrowserSettings androidBrowserSettings;
    }
}
