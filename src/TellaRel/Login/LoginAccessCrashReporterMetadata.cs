/*
 * Keeps the crash reporter's "userid" metadata in step with the current user. The id is written
 * once at Start and again on every OnCurrentUserChanged, and the subscription is removed on
 * destroy. A null or empty id is stored as null.
 */
using TellaRel.Login;
using UnityEngine.CrashReportHandler;
using UnityEngine;

namespace TellaRel.Login
{
public class LoginAccessCrashReporterMetadata : MonoBehaviour {
    const string useridKey = "userid";
    
    TellaRelManager manager;
    
    void Start () {
        manager = TellaRelManager.Instance;
        AddUserMetadata(manager.LoginAccessController.CurrentUserID);
        manager.LoginAccessController.OnCurrentUserChanged += AddUserMetadata;
    }

    void OnDestroy () {
        if (manager != null && manager.LoginAccessController != null) {
            manager.LoginAccessController.OnCurrentUserChanged -= AddUserMetadata;
        }
    }

    void AddUserMetadata (string userID) {
        CrashReportHandler.SetUserMetadata(useridKey, !string.IsNullOrEmpty(userID) ? userID : null);
    }
}
}
