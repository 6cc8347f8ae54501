using UnityEngine;

namespace VALROVIA.Backend.Browser
{
    /// <summary>
    /// Opens URLs in the system browser (Safari). The app can't close Safari or clear its data,
    /// so Dismiss and ClearBrowsingData do nothing.
    /// </summary>
    public class IOSBrowserDialog : IBrowserDialog
    {
        public void OpenURL(string url)
        {
            Application.OpenURL(url);
        }

        public void Dismiss()
        {
            
        }

        public void ClearBrowsingData()
        {
            
        }
    }
    
     /// <summary>
     /// Opens URLs in the system browser (Safari), whatever fullscreen asks. Safari takes no
     /// notifications from the app, so the Google sign-in ones and Dismiss do nothing.
     /// </summary>
     public class IOSBrowserWithGoogleSignIn:IBrowserWithGoogleSignIn
    {

        public void OpenURL(string url, bool autoClose, bool fullscreen)
        {
	        Application.OpenURL(url);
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
