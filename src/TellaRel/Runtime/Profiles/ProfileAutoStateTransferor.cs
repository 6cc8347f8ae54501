using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using UnityEngine;

namespace TellaRel.Runtime.Profiles
{
    /// <summary>
    /// Play before a real profile exists is saved on the temporary profile ("auto"). The first
    /// real profile to start without a state of its own takes that play over.
    /// </summary>
    public class ProfileAutoStateTransferor
    {
        private const string defaultProfileId = "default_k_family_user";

        private readonly IFactory<IProfile, IProfileStateManager> profileStateManagerFactory;

        public ProfileAutoStateTransferor(IFactory<IProfile, IProfileStateManager> profileStateManagerFactory)
        {
            this.profileStateManagerFactory = profileStateManagerFactory;
        }

        /// <summary>
        /// True when the temporary profile's state was moved to this profile.
        /// </summary>
        public bool TryAutoStateTransfer(IProfile profile)
        {
            var temporaryProfile = new Profile();
            if (profile.Id == temporaryProfile.Id || profile.Id == defaultProfileId)
            {
                return false;
            }

            var profileStateManager = profileStateManagerFactory.Create(profile);
            if (!string.IsNullOrEmpty(profileStateManager.GetState()))
            {
                return false;
            }

            var temporaryStateManager = profileStateManagerFactory.Create(temporaryProfile);
            var temporaryState = temporaryStateManager.GetState();
            if (string.IsNullOrEmpty(temporaryState))
            {
                return false;
            }

            profileStateManager.SetState(temporaryState);
            // Cleared so the same play is not handed to a second profile.
            temporaryStateManager.SetState(null);
            Debug.Log("ProfileAutoStateTransferor moved the temporary profile's state to profile.Id:" + profile.Id);
            return true;
        }
    }
}
