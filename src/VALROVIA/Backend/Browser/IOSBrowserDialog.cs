using UnityEngine;

namespace VALROVIA.Backend.Browser
{
    /// <summary>
    /// The iOS implementations here are empty, so every call does nothing on this platform.
    /// </summary>
    public class IOSBrowserDialog : IBrowserDialog
    {
        public void OpenURL(string url)
        {
            
        }

        public void Dismiss()
        {
            
        }

        public void ClearBrowsingData()
        {
            
        }
    }
    
     /// <summary>
     /// Token and error notifications are dropped, so nothing is forwarded to a browser on iOS.
     /// </summary>
     public class IOSBrowserWithGoogleSignIn:IBrowserWithGoogleSignIn
    {

        public void OpenURL(string url, bool autoClose, bool fullscreen)
        {
	        
        }

        public void Dismiss()
        {

        }
        
        public void ClearBrowsingData()
        {
	        
        }
        
        public void NotifyGoogleAuthToken (string token, string email) {

        }

        public void NotifyGoogleAuthError (string authError) {

        }

    }
}
