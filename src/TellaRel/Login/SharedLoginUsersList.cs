/*
 * Defines the serializable records of the shared login keystore. A list holds regular users and
 * stub users separately, and each user carries identity fields, an avatar, OAuth data and an
 * environment name. A user counts as a stub when its username starts with "stub_user_".
 */
using System;
using Newtonsoft.Json;
using UnityEngine.Assertions;

namespace TellaRel.Login
{
    [Serializable]
    public class SharedLoginUsersList
    {
        public SharedLoginUser[] users = new SharedLoginUser[] { };
        public SharedLoginUser[] stubUsers = new SharedLoginUser[] { };

        public SharedLoginUsersList(SharedLoginUser[] users, SharedLoginUser[] stubUsers) {
            this.users = users;
            this.stubUsers = stubUsers;
        }

        [JsonIgnore]
        public int Count {
            get {
                // Count throws if either array is null, which the constructor allows.
                // GetUsersFromSharedKeystore replaces null arrays before it returns a list.
                return users.Length + stubUsers.Length;
            }
        }
    }

    [Serializable]
    public class SharedLoginOauthData
    {
        public long expires;

        public string id_token;

        public string device_secret;

        public override string ToString()
        {
            return $"SharedLoginOauthData  expires:{expires} \n device_secret:{device_secret} \n id_token:{id_token} ";
        }
    }

    [Serializable]
    public class SharedLoginUser
    {
        public string username;
        public string uuid;
        public string name;
        public UserAvatar avatar;
        public SharedLoginOauthData oauth;
        public string environment;

        /// <summary>
        /// Returns the text "True" or "False" produced by bool.ToString.
        /// </summary>
        public string is_stub_user { get => this.IsStubUser().ToString(); }

        public bool IsStubUser()
        {
            // Throws when username is null. The comparison is case-sensitive and uses the current
            // culture.
            return username.StartsWith("stub_user_");
        }

        /// <summary>
        /// Throws AssertionException when an entry other apps need to sign in with is missing.
        /// </summary>
        public void ValidateSharedLoginUser()
        {
            Assert.IsTrue(!string.IsNullOrEmpty(uuid), "Shared login user has no uuid");
            Assert.IsTrue(!string.IsNullOrEmpty(username), "Shared login user has no username");
            Assert.IsTrue(!string.IsNullOrEmpty(oauth?.device_secret), "Shared login user has no device secret");
            Assert.IsTrue(!string.IsNullOrEmpty(oauth?.id_token), "Shared login user has no id token");
        }

        public override string ToString()
        {
            return $"SharedLoginUser  username:{username} \n uuid:{uuid} \n name:{name} \n avatar:{avatar} \n oauth:{oauth}";
        }
    }

}
