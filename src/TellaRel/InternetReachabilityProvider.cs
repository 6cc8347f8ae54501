using UnityEngine;

namespace TellaRel
{
    /// <summary>
    /// Reachability as the device reports it: some network is up, not that the backend answers.
    /// </summary>
    public class InternetReachabilityProvider : IInternetReachabilityProvider
    {
        public bool IsInternetReachable => Application.internetReachability != NetworkReachability.NotReachable;
    }
}
