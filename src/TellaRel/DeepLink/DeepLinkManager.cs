using UnityEngine;

namespace TellaRel.DeepLink
{
    /// <summary>
    /// Routes the deep links that arrive while the app runs the way the launch URL is routed.
    /// </summary>
    public class DeepLinkManager
    {
        private readonly TellaRelManager manager;

        public DeepLinkManager(TellaRelManager manager)
        {
            this.manager = manager;
        }

        public void HandleLaunchUrl()
        {
            Application.deepLinkActivated += OnDeepLinkActivated;
        }

        private void OnDeepLinkActivated(string url)
        {
            Debug.Log("DeepLinkManager.OnDeepLinkActivated url:" + url);
            if (!manager.StudentPassController.TryParseStudentPassEnrollDeepLink(url))
            {
                manager.StudentPassController.TryParseStudentPassLaunchDeepLink(url);
            }
        }
    }
}
