/*
 * Keeps the current token and the settings, and builds the requests of the authorization-code
 * flow: the sign-in page address carrying a state, the code exchange, the refresh and the revoke.
 * Both token requests go through RequestToken, which posts a form and turns the JSON answer into a
 * token whose expiry counts from its arrival. CurrentToken is only held here; callers set it.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Holds the current token and talks to the sign-in server's token and revoke endpoints.
    /// </summary>
    public class OAuthManager
    {
        private readonly OAuthSettings settings;

        public AuthorizationToken CurrentToken { get; set; }

        public OAuthSettings Settings => settings;

        public OAuthManager(OAuthSettings settings)
        {
            this.settings = settings;
        }

        public string CreateAuthorizationUrl(string state)
        {
            // An endpoint that already has a query gets the parameters after "&", otherwise after
            // "?". Each value is escaped.
            return settings.authorizationEndpoint
                   + (settings.authorizationEndpoint.Contains("?") ? "&" : "?")
                   + "response_type=code"
                   + "&client_id=" + Uri.EscapeDataString(settings.clientId)
                   + "&redirect_uri=" + Uri.EscapeDataString(settings.redirectUri)
                   + "&state=" + Uri.EscapeDataString(state);
        }

        public UniTask<AuthorizationToken> ExchangeCode(string code)
        {
            var form = new WWWForm();
            form.AddField("grant_type", "authorization_code");
            form.AddField("code", code);
            // This is the same redirect URI as in the authorization address, and the token
            // endpoint compares the two.
            form.AddField("redirect_uri", settings.redirectUri);
            form.AddField("client_id", settings.clientId);
            return RequestToken(form);
        }

        public UniTask<AuthorizationToken> RequestRefreshedToken(string refreshToken)
        {
            var form = new WWWForm();
            form.AddField("grant_type", "refresh_token");
            form.AddField("refresh_token", refreshToken);
            form.AddField("client_id", settings.clientId);
            return RequestToken(form);
        }

        /// <summary>
        /// Throws UnityWebRequestException when the server refuses or can't be reached.
        /// </summary>
        public async UniTask Revoke(AuthorizationToken token)
        {
            var form = new WWWForm();
            form.AddField("token", token.AccessToken);
            using (var request = UnityWebRequest.Post(settings.revokeTokenEndpoint, form))
            {
                await request.SendWebRequest();
            }
        }

        private async UniTask<AuthorizationToken> RequestToken(WWWForm form)
        {
            using (var request = UnityWebRequest.Post(settings.tokenEndpoint, form))
            {
                await request.SendWebRequest();
                // Only a successful request reaches this line; a failed one throws at the await,
                // as Revoke's summary describes.
                var token = JsonConvert.DeserializeObject<AuthorizationToken>(request.downloadHandler.text);
                // The lifetime counts from when the token arrived.
                token.Refresh(token);
                // For example, expires_in 3600 sets ExpiresAt to 3,600,000 ms after arrival.
                return token;
            }
        }
    }
}
