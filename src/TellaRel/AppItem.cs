/*
 * Holds one app's store identifiers and deep link, serialized by Unity, and derives the strings
 * used to open the app or detect it on the current platform.
 */
using System;
using UnityEngine;

namespace TellaRel
{
    [System.Serializable]
    public class AppItem
    {
        [SerializeField] private string iOSBundleId;
        [SerializeField] private string androidPackageName;
        [SerializeField] private string iOSAppId;
        [SerializeField] private string path;
        [SerializeField] private string deepLink;

        /// <summary>
        /// Android gets the package name, and every other platform, the editor included, gets the
        /// iOS bundle id.
        /// </summary>
        public string CurrentPlatformUri =>
            Application.platform == RuntimePlatform.Android ? androidPackageName : iOSBundleId;

        public string IOSAppId => iOSAppId;
        public string IOSBundleId => iOSBundleId;
        public string AndroidPackageName => androidPackageName;


        public string DeepLink
        {
            get
            {
                if (string.IsNullOrEmpty(deepLink))
                {
                    return CurrentPlatformUri + "://";
                }

                return deepLink;
            }
            set { deepLink = value; }
        }

        public string AppInstalledComparisonString
        {
            get
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    return androidPackageName;
                }

                return this.DeepLink.Substring(0, this.DeepLink.IndexOf("://"));
            }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }
    }
}
