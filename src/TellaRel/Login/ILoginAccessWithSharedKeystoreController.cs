/*
 * Extends ILoginAccessController with reading, adding, removing and clearing users in a shared
 * keystore. Reads take a cache flag and an environment name.
 */
using UnityEngine;
using VALROVIA.TorbeRia;

namespace TellaRel.Login
{
    public interface ILoginAccessWithSharedKeystoreController : ILoginAccessController
    {
        SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment);
        void AddUserToSharedKeystore(SharedLoginUser userToAdd, bool skipValidation = false);
        void RemoveUserFromSharedKeystore(string uuid);
        void ClearSharedKeystore();
    }
}
