using System;
using Newtonsoft.Json;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// A token set as the token endpoint sends it, plus the absolute expiry, so a token read back
    /// from a saved session still knows when it expires.
    /// </summary>
    [Serializable]
    public class AuthorizationToken
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        [JsonProperty("token_type")] public string TokenType { get; set; }
        [JsonProperty("scope")] public string Scope { get; set; }
        [JsonProperty("id_token")] public string IdToken { get; set; }
        [JsonProperty("device_secret")] public string DeviceSecret { get; set; }

        /// <summary>
        /// Unix time in milliseconds. The token endpoint does not send it, so a token read from
        /// the endpoint counts as expired until Refresh starts its lifetime.
        /// </summary>
        [JsonProperty("expires_at")] public long ExpiresAt { get; set; }

        [JsonIgnore]
        public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= ExpiresAt;

        [JsonConstructor]
        private AuthorizationToken()
        {
        }

        public AuthorizationToken(string accessToken, int expiresIn, string refreshToken, string scope, string tokenType)
        {
            AccessToken = accessToken;
            ExpiresIn = expiresIn;
            RefreshToken = refreshToken;
            Scope = scope;
            TokenType = tokenType;
            RestartExpiry();
        }

        /// <summary>
        /// Takes the values of the given token (which may be this one) and counts the lifetime from
        /// now. A refresh answer without refresh token, id token or device secret keeps the ones
        /// held.
        /// </summary>
        public void Refresh(AuthorizationToken token)
        {
            AccessToken = token.AccessToken;
            ExpiresIn = token.ExpiresIn;
            TokenType = token.TokenType;
            Scope = token.Scope;
            RefreshToken = token.RefreshToken ?? RefreshToken;
            IdToken = token.IdToken ?? IdToken;
            DeviceSecret = token.DeviceSecret ?? DeviceSecret;
            RestartExpiry();
        }

        private void RestartExpiry()
        {
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ExpiresIn * 1000L;
        }
    }
}
