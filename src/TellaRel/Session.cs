using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using VALROVIA.Backend.OAuth;

namespace TellaRel
{
    /// <summary>
    /// The saved session, kept as JSON in the app's persistent data folder. It is read once, when
    /// created, and written only by Save.
    /// </summary>
    public class Session
    {
        private const string fileName = "session.json";

        private readonly string path;

        public SessionData Data { get; private set; }

        public AuthorizationToken AuthorizationToken => Data.token;
        public string IdToken => Data.idToken;
        public string DeviceSecret => Data.deviceSecret;

        public Session()
        {
            path = Path.Combine(Application.persistentDataPath, fileName);
            Data = Load();
        }

        private SessionData Load()
        {
            if (!File.Exists(path))
            {
                return new SessionData();
            }

            return JsonConvert.DeserializeObject<SessionData>(File.ReadAllText(path));
        }

        public void Save()
        {
            Data.userId = SavedUserId();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Data, Formatting.Indented));
        }

        /// <summary>
        /// The saved session names the user of its token, and no user once the token is cleared
        /// (logout), so a stored user id means "signed in when last saved".
        /// </summary>
        private string SavedUserId()
        {
            if (string.IsNullOrEmpty(Data.token?.AccessToken))
            {
                return string.Empty;
            }

            return JWTTokenDecoder.ExtractUserIDFromToken(Data.token.AccessToken);
        }

        /// <summary>
        /// Removes the saved file; Data stays as it is in memory.
        /// </summary>
        public void Delete()
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
