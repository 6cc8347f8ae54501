namespace TellaRel.DeepLink
{
    /// <summary>
    /// Query parameters of the URL the app is launched with.
    /// </summary>
    public static class DeepLinkParameters
    {
        /// <summary>
        /// The app that launched this one; set, it keeps the apps hub from opening.
        /// </summary>
        public const string ReferrerApp = "referrer_app";

        /// <summary>
        /// Present, the app clears the device's shared login accounts and quits.
        /// </summary>
        public const string DeleteSharedLoginData = "delete_shared_login_data";
    }
}
