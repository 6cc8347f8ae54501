/*
 * Opens URLs either in a fullscreen web view run by a Java plugin or in the system browser. In
 * fullscreen mode it also forwards dismiss, clear-data, Google sign-in results and the escape key
 * to the plugin. The mode chosen by the last OpenURL call is kept in usingFullscreen. Every
 * forwarding method does nothing unless that mode is fullscreen.
 */
using UnityEngine;
using VALROVIA.Backend.Browser;

namespace VALROVIA.Backend.Browser
{
    public class AndroidBrowserWithGoogleSignIn:IBrowserWithGoogleSignIn
    {
        private const string pluginName = "com.ralvania.tellarel.browser.AndroidBrowserWithGoogleSignIn";

        /// <summary>
        /// Set by each OpenURL call and false until the first one, so forwarding calls made before
        /// any OpenURL are ignored.
        /// </summary>
        private bool usingFullscreen = false;
        
        public void OpenURL(string url, bool autoClose, bool fullscreen)
        {
	        usingFullscreen = fullscreen;
	        if (usingFullscreen) {
		        CallPluginMethod("showWebView", url, autoClose);
	        } else {
		        Application.OpenURL(url);
	        }
        }

        public void Dismiss()
        {
	        if (usingFullscreen) {
		        CallPluginMethod("closeWebView");
	        }
        }
        
        public void ClearBrowsingData()
        {
	        if (usingFullscreen) {
		       CallPluginMethod("clearBrowsingData"); 
	        }
        }

        public void NotifyGoogleAuthToken (string token, string email) {
	        if (usingFullscreen) {
		        CallPluginMethod("notifyGoogleAuthToken", token, email);
	        }
        }

        public void NotifyGoogleAuthError (string authError) {
	        Debug.Log("AndroidBrowserWithGoogleSignIn NotifyGoogleAuthError:"+authError);
	        if (usingFullscreen) {
		        CallPluginMethod("notifyGoogleAuthError", authError);
	        }
        }

        public void EscapeKeyPressed () {
	        if (usingFullscreen) {
		        CallPluginMethod("escapeKeyPressed");
	        }
        }

        public void CallPluginMethod(string methodName, params object[] args)
        {
	        using (var pluginClass = new AndroidJavaClass(pluginName))
	        {
		        using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		        {
			        using (var act = actClass.GetStatic<AndroidJavaObject>("currentActivity"))
			        {
				        // The current activity is handed to the plugin class as a static field on
				        // every call, before its instance is fetched.
				        pluginClass.SetStatic("mainActivity",act);
				        Debug.Log("CallPluginMethod:"+methodName+"  --pluginClass:"+pluginClass);
				        using (var pluginInstance = pluginClass.CallStatic<AndroidJavaObject>("getInstance"))
				        {
					        // The params array goes to the Java method with its elements in the
					        // order the caller gave them.
					        pluginInstance.Call(methodName,args);
				        }    
			        }
		        }
	        }
        }
    }
}
