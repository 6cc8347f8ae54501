/*
 * Sends the app's backend requests with UnityWebRequest and turns the response text into objects
 * with Json.NET. Every call goes through Send, which disposes the request afterwards. Send adds
 * the Authorization header only for user calls, and only once an authenticator has arrived through
 * the provider's OnAuthenticatorSet event. The stub user and shared login exchange calls go
 * without the header; user data and receipts go with it.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using VALROVIA.Backend;
using VALROVIA.Backend.Authenticator;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// Calls the app's backend. Calls for the signed-in user carry the bearer header of the
    /// authenticator last handed over by the authenticator provider.
    /// </summary>
    public class TellaRelServiceBackend : ITellaRelService
    {
        public interface IEndPointSettings
        {
            string SignupEndPoint { get; }
            string UserDataEndPoint { get; }
            string SendReceiptEndPoint { get; }
            string TokenEndPoint { get; }
        }

        private readonly IEndPointSettings endPointSettings;
        /// <summary>
        /// Null until the provider raises OnAuthenticatorSet; each raise replaces it.
        /// </summary>
        private IAuthenticator authenticator;

        public TellaRelServiceBackend(IEndPointSettings endPointSettings, IAuthenticatorProvider authenticatorProvider)
        {
            this.endPointSettings = endPointSettings;
            // The provider's event holds a reference to this instance, and nothing here
            // unsubscribes.
            authenticatorProvider.OnAuthenticatorSet += OnAuthenticatorSet;
        }

        private void OnAuthenticatorSet(IAuthenticator newAuthenticator)
        {
            authenticator = newAuthenticator;
        }

        public async UniTask<AuthorizationToken> CreateStubUser()
        {
            Debug.Log(nameof(TellaRelServiceBackend) + ".CreateStubUser");
            // Posts an empty JSON object to the signup endpoint and reads the reply as a token.
            var text = await Send(UnityWebRequest.Post(endPointSettings.SignupEndPoint, "{}", "application/json"), false);
            return JsonConvert.DeserializeObject<AuthorizationToken>(text);
        }

        public IObservable<AuthorizationToken> SharedLoginTokenExchange(string idToken, string deviceSecret, string clientId)
        {
            return ObservableCall.From(async () =>
            {
                Debug.Log(nameof(TellaRelServiceBackend) + ".SharedLoginTokenExchange");
                // Sent as a form body: grant_type shared_login plus the id token, device secret
                // and client id.
                var form = new WWWForm();
                form.AddField("grant_type", "shared_login");
                form.AddField("id_token", idToken);
                form.AddField("device_secret", deviceSecret);
                form.AddField("client_id", clientId);
                var text = await Send(UnityWebRequest.Post(endPointSettings.TokenEndPoint, form), false);
                return JsonConvert.DeserializeObject<AuthorizationToken>(text);
            });
        }

        public IObservable<UserData> GetUserData(string userId)
        {
            return ObservableCall.From(async () =>
            {
                Debug.Log(nameof(TellaRelServiceBackend) + ".GetUserData userId:" + userId);
                // userId is only logged; the endpoint is fixed, so which user's data comes back
                // rests on the bearer header.
                var text = await Send(UnityWebRequest.Get(endPointSettings.UserDataEndPoint), true);
                return JsonConvert.DeserializeObject<UserData>(text);
            });
        }

        /// <summary>
        /// Stores a store receipt with the signed-in user's account.
        /// </summary>
        public async UniTask SendReceipt(string receipt, string productId)
        {
            Debug.Log(nameof(TellaRelServiceBackend) + ".SendReceipt productId:" + productId);
            // The anonymous type serializes to an object with receipt and product_id fields.
            var body = JsonConvert.SerializeObject(new { receipt, product_id = productId });
            await Send(UnityWebRequest.Post(endPointSettings.SendReceiptEndPoint, body, "application/json"), true);
        }

        private async UniTask<string> Send(UnityWebRequest request, bool authorized)
        {
            // The text is read inside the using block, before the request and its download handler
            // are disposed.
            using (request)
            {
                if (authorized)
                {
                    // With no authenticator yet, or a null header, the request still goes out,
                    // just without Authorization.
                    var header = authenticator?.GetAuthorizationHeader();
                    if (header != null)
                    {
                        request.SetRequestHeader("Authorization", header);
                    }
                }

                await request.SendWebRequest();
                return request.downloadHandler.text;
            }
        }
    }
}
