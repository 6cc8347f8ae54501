using Cysharp.Threading.Tasks;
using System;
using System.Linq;
using UnityEngine;
using VALROVIA.Backend.OAuth;

namespace TellaRel
{
    /// <summary>
    /// Recovers or replaces a lost device secret so the session can still be shared with other
    /// apps.
    /// </summary>
    public static class MissingDeviceSecretPatch 
    {
        public static async UniTask Patch(TellaRelManager manager)
        {
            if (!manager.LoginAccessController.LoggedIn)
            {
                // Not logged in yet? Nothing to do.
                return;
            }
            
            if (ValidDeviceSecret(manager))
            {
                // Already has a device secret? Nothing to do
                return;
            }

            // The secret may still sit in the live token while missing from saved session data;
            // copying it back saves a new login.
            if (ValidDeviceSecret(manager.Session.AuthorizationToken))
            {
                // User has a valid device secret in current auth token. Recover device secret and id token.
                manager.Session.Data.deviceSecret = manager.Session.AuthorizationToken.DeviceSecret;
                manager.Session.Data.idToken = manager.Session.AuthorizationToken.IdToken;
                manager.Session.Save();
                
                Debug.Log("User has not yet lost their device secret. Saving it.");
                return;
            }
            
            Debug.LogError("User has lost their device secret!");
            // at this point we dont have any device secret to share or reuse. It's time for bad measures.

            manager.LoginAccessController.RemoveUserFromSharedKeystore(manager.LoginAccessController.CurrentUserID);

            try
            {
                // Get a new one.
                if (manager.LoginAccessController.CurrentUserIsStubUser)
                {
                    Debug.Log("User is stub user.");
                    // Try to find another stub user in shared login. If not, create one.
                    var stubUser = manager.LoginAccessController.GetUsersFromSharedKeystore(true, manager.BackendSettings.BackendEnvironment.ToString()).stubUsers.FirstOrDefault();
                    if(stubUser != null)
                    {
                        await manager.LoginService.LoginWithSharedLoginUser(stubUser);
                    }
                    else
                    {
                        // Bypass is needed because the user is still logged in as the old stub.
                        await manager.LoginService.CreateStubUser(bypassLoginCheck: true);
                    }
                }
                else
                {
                    Debug.Log("User is normal user. We do nothing as the user can still login into other apps manually.");
                    return;
                    // This is a normal user. We can't magically get a new device secret. It requires the user to log in normally
                }
            }
            catch (Exception loginError)
            {
                Debug.LogException(loginError);
                throw;
            }
        }

        /// <summary>
        /// The two checks differ: the token rejects whitespace, while session data rejects only
        /// null or empty.
        /// </summary>
        private static bool ValidDeviceSecret(AuthorizationToken authorizationToken)
        {
            return !string.IsNullOrWhiteSpace(authorizationToken.DeviceSecret);
        }

        private static bool ValidDeviceSecret(TellaRelManager manager)
        {
            return !string.IsNullOrEmpty(manager.Session.Data.deviceSecret);
        }
    }
}
