using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TellaRel.Service;
using TellaRel.StudentPass;
using VALROVIA.Backend.OAuth;

namespace TellaRel
{
    /// <summary>
    /// What the app remembers between runs: the sign-in, the user's account and how they may play.
    /// </summary>
    [Serializable]
    public class SessionData
    {
        public enum AccessType
        {
            None,
            Subscription,
            OneTimePurchase,
            StudentPass,
            FreePlayAfterIntroFlow,
            FreePlayWithoutIntroFlow
        }

        public int sessionCount;
        [JsonConverter(typeof(StringEnumConverter))]
        public AccessType accessType;
        public string userId = string.Empty;
        public AuthorizationToken token;
        public string deviceSecret;
        public string idToken;
        public UserData userData;
        public bool hadAccessToGameLastTimeOnline;
        public StudentPassFeatureCoupon cachedStudentPassFeatureCoupon;

        /// <summary>
        /// From the last user data received, so it still describes the last user after a logout.
        /// </summary>
        [JsonIgnore]
        public bool IsStubUser => userData?.user.IsStub() ?? false;

        /// <summary>
        /// The default is no user id, so a logged-out session is not taken for a user who must
        /// sign in again.
        /// </summary>
        public void GenerateDefaultUserId()
        {
            userId = string.Empty;
        }
    }
}
