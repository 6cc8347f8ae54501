using System;
using System.Collections.Generic;
using System.Linq;
using TellaRel.Login;
using TellaRel.StudentPass;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// The backend's answer for the signed-in user, in its own field names; kept in the saved
    /// session as it came.
    /// </summary>
    [Serializable]
    public class UserData
    {
        [Serializable]
        public class User
        {
            public string uuid;
            public string username;
            public string name;

            /// <summary>
            /// Anonymous accounts made by the signup endpoint are named stub_user_&lt;n&gt;.
            /// </summary>
            public bool IsStub()
            {
                return username.StartsWith("stub_user_");
            }
        }

        [Serializable]
        public class Subscription
        {
            /// <summary>
            /// Unix time in milliseconds.
            /// </summary>
            public long expires_at;
            public bool active;
        }

        public User user;
        public List<string> features = new List<string>();
        public List<Subscription> subscriptions = new List<Subscription>();
        public List<StudentPassFeatureCoupon> student_pass_coupons = new List<StudentPassFeatureCoupon>();

        public bool HasAccessToFeature(string featureName)
        {
            return features.Contains(featureName);
        }

        public Subscription GetActiveSubscription()
        {
            var now = DateTime.UtcNow.ToUnixTimestampMilliseconds();
            return subscriptions.FirstOrDefault(s => s.active && s.expires_at > now);
        }

        public StudentPassFeatureCoupon GetValidStudentPassFeatureCoupon()
        {
            return student_pass_coupons.FirstOrDefault(c => c.IsValid());
        }

        /// <summary>
        /// The entry other apps on the device read to sign in as this user without a password.
        /// </summary>
        public SharedLoginUser GetSharedLoginUserFromUserData(AuthorizationToken token, string idToken, string deviceSecret, string environment)
        {
            return new SharedLoginUser
            {
                username = user.username,
                uuid = user.uuid,
                name = user.name,
                avatar = new UserAvatar(),
                oauth = new SharedLoginOauthData
                {
                    expires = token.ExpiresAt,
                    id_token = idToken,
                    device_secret = deviceSecret
                },
                environment = environment
            };
        }
    }
}
