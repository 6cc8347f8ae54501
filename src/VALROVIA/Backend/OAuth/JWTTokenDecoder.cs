using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Reads claims from a JWT's payload. The signature is not checked: the token came from the
    /// token endpoint over the app's own connection, and only the backend relies on it.
    /// </summary>
    public static class JWTTokenDecoder
    {
        public static string ExtractUserIDFromToken(string token)
        {
            var parts = token.Split('.');
            var payload = JObject.Parse(Encoding.UTF8.GetString(DecodeBase64Url(parts[1])));
            return (string)payload["sub"];
        }

        private static byte[] DecodeBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }

            return Convert.FromBase64String(base64);
        }
    }
}
