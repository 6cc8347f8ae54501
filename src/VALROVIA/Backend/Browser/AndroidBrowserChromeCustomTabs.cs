/*
 * Opens and closes a web view through a Java plugin singleton reached over JNI. When a plugin
 * method needs the current Android activity, it is passed as the first argument.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VALROVIA.Backend.Browser;

namespace VALROVIA.Backend.Browser
{
    public class AndroidBrowserChromeCustomTabs:IBrowser
    {
        private const string pluginName = "com.ralvania.tellarel.browser.AndroidChromeCustomTabs";


        /// <summary>
        /// The fullscreen flag is not passed on. The plugin receives the activity, the url and
        /// autoClose, in that order.
        /// </summary>
        public void OpenURL(string url, bool autoClose, bool fullscreen)
        {
	        Debug.Log("AndroidBrowserChromeCustomTabs.OpenURL:"+url);
	        
            var webViewParams = new List<object>();
		    webViewParams.Add(url);
		    webViewParams.Add(autoClose);
		    
		    CallPluginMethod("showWebView", webViewParams,true);
        }

        public void Dismiss()
        {
	        CallPluginMethod("closeWebView", new List<object>());
        }
        
        public void ClearBrowsingData()
        {
	        
        }
        
        public void CallPluginMethod(string methodName,List<object> args,Boolean includeActivityParam = false)
        {
	        // Each JNI wrapper is disposed at the end of its using block, so no Java references
	        // are held after the call.
	        using (var pluginClass = new AndroidJavaClass(pluginName))
	        {
		        using (var actClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		        {
			        using (var act = actClass.GetStatic<AndroidJavaObject>("currentActivity"))
			        {
				        using (var pluginInstance = pluginClass.CallStatic<AndroidJavaObject>("getInstance"))
				        {
					        if (includeActivityParam)
					        {
						        // Inserting into the caller's list changes that list, so a list
						        // reused across calls gains one activity per call.
						        args.Insert(0,act);
					        }
					        pluginInstance.Call(methodName,args.ToArray());
				        }    
			        }
		        }
	        }
        }
    }
}
