/*
 * Wraps OAuthManager in observables. Authenticate opens the sign-in page in the platform browser
 * with a fresh state, waits for the deep link that returns on the redirect URI with that state,
 * and exchanges its code for a token. RefreshToken renews the current token in place, and
 * RevokeToken asks the server to revoke it. DescribeFailure turns failed web requests into
 * readable messages and reads the backend's error body when there is one.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TellaRel.DeepLink;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using VALROVIA.Backend.Browser.BrowserUtils;
using static VALROVIA.Backend.BackendController;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Authorization-code sign-in through the platform browser: the sign-in page redirects to the
    /// app's redirect URI, which comes back as a deep link carrying the code.
    /// </summary>
    public class OAuthRxManager : IOAuthRxManager
    {
        private readonly OAuthManager baseManager;

        public OAuthManager BaseManager => baseManager;

        public OAuthRxManager(OAuthSettings settings)
        {
            baseManager = new OAuthManager(settings);
        }

        public OAuthSettings GetOauthSettings()
        {
            return baseManager.Settings;
        }

        public IObservable<AuthorizationToken> Authenticate()
        {
            return Observable.Create<AuthorizationToken>(observer =>
            {
                // The state ties the redirect to this attempt; redirects of earlier, abandoned
                // attempts are ignored.
                var state = Guid.NewGuid().ToString("N");
                // Holds the code exchange's subscription, so disposing the sign-in also disposes
                // an exchange that is still running.
                var exchange = new MultipleAssignmentDisposable();
                // Declared first so the handler can take itself off the event.
                Action<string> onDeepLink = null;
                onDeepLink = url =>
                {
                    // Links to other addresses, or redirects carrying another state, leave the
                    // handler listening.
                    if (!IsRedirectOf(url, state, out var parameters))
                    {
                        return;
                    }

                    // The handler unsubscribes before answering, so a matching link is handled
                    // once even if it arrives again.
                    Application.deepLinkActivated -= onDeepLink;
                    if (parameters.TryGetValue("error", out var error))
                    {
                        parameters.TryGetValue("error_description", out var description);
                        // A redirect with error=access_denied and a description fails with
                        // "Sign-in was not completed: access_denied (description)". Without a
                        // description the parentheses are left out.
                        observer.OnError(new Exception("Sign-in was not completed: " + error
                            + (string.IsNullOrEmpty(description) ? "" : " (" + description + ")")));
                        return;
                    }

                    if (!parameters.TryGetValue("code", out var code) || string.IsNullOrEmpty(code))
                    {
                        observer.OnError(new Exception("Sign-in was not completed: the sign-in page sent no code."));
                        return;
                    }

                    // The exchange's token, or its error, goes straight on to the caller's
                    // observer.
                    exchange.Disposable = ObservableCall.From(() => ExchangeCode(code)).Subscribe(observer);
                };

                // Subscribed before the browser opens, so an immediate redirect is not missed.
                Application.deepLinkActivated += onDeepLink;
                Debug.Log("OAuthRxManager.Authenticate: opening the sign-in page");
                // autoClose is true. Whether the browser opens full screen is set per platform in
                // the settings.
                PlatformBrowser.OpenURL(baseManager.CreateAuthorizationUrl(state), true, UseFullScreenBrowser());

                return Disposable.Create(() =>
                {
                    Application.deepLinkActivated -= onDeepLink;
                    exchange.Dispose();
                });
            });
        }

        private async UniTask<AuthorizationToken> ExchangeCode(string code)
        {
            try
            {
                return await baseManager.ExchangeCode(code);
            }
            catch (Exception e)
            {
                // The error is logged with its stack, then replaced by an exception that carries a
                // readable reason, such as an unreachable server.
                Debug.LogException(e);
                throw new Exception("Sign-in failed: " + DescribeFailure(e));
            }
        }

        public IObservable<AuthorizationToken> RefreshToken()
        {
            return ObservableCall.From(async () =>
            {
                var current = baseManager.CurrentToken;
                // Without a refresh token there is nothing to post, so the call fails instead of
                // sending a request.
                if (current == null || string.IsNullOrEmpty(current.RefreshToken))
                {
                    throw new InvalidOperationException("There is no token to refresh.");
                }

                // Renewed in place: the saved session holds this same token object.
                current.Refresh(await baseManager.RequestRefreshedToken(current.RefreshToken));
                // Emits the same object that CurrentToken holds, now carrying the new values.
                return current;
            });
        }

        public IObservable<bool> RevokeToken()
        {
            return ObservableCall.From(async () =>
            {
                var current = baseManager.CurrentToken;
                if (current == null || string.IsNullOrEmpty(current.AccessToken))
                {
                    return true;
                }

                try
                {
                    await baseManager.Revoke(current);
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure of the request, not only a refusal, becomes false, so this
                    // observable does not report it as an error.
                    Debug.Log("OAuthRxManager.RevokeToken failed: " + DescribeFailure(e));
                    return false;
                }
            });
        }

        private bool UseFullScreenBrowser()
        {
            // In the editor the page never opens full screen.
            if (Application.isEditor)
            {
                return false;
            }

            var settings = baseManager.Settings;
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                return settings.iOSBrowserSettings == OAuthSettings.IOSBrowserSettings.FullScreen;
            }

            if (Application.platform == RuntimePlatform.Android)
            {
                return settings.androidBrowserSettings == OAuthSettings.AndroidBrowserSettings.FullScreen;
            }

            // Other platforms use the device's own browser, and PlatformBrowser does not pass this
            // flag to it.
            return false;
        }

        private bool IsRedirectOf(string url, string state, out Dictionary<string, string> parameters)
        {
            parameters = null;
            var redirectUri = baseManager.Settings.redirectUri;
            // The match is a case-insensitive prefix, which lets the query after the redirect URI
            // through. Other addresses are rejected before any parsing.
            if (!url.StartsWith(redirectUri, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            parameters = AppInfoUtility.ParseQuery(url);
            // The state must be present and equal, case included, to the one that was sent.
            return parameters.TryGetValue("state", out var receivedState) && receivedState == state;
        }

        private static string DescribeFailure(Exception e)
        {
            if (e is UnityWebRequestException webRequestError)
            {
                // With a connection error no answer arrived, so there is no body to read.
                if (webRequestError.Result == UnityWebRequest.Result.ConnectionError)
                {
                    return "the sign-in server could not be reached (" + webRequestError.Error + ")";
                }

                try
                {
                    // A body such as {"errorCode": 401} gives "the sign-in server refused the
                    // request (Error #401)". A JSON object without errorCode reads as Error #0.
                    var error = JsonConvert.DeserializeObject<RalvaniaBackendException>(webRequestError.Text);
                    if (error != null)
                    {
                        return "the sign-in server refused the request (Error #" + error.errorCode + ")";
                    }
                }
                catch (JsonException)
                {
                }

                // A body that is not JSON, or is empty and so deserializes to null, falls back to
                // the request's own error text.
                return webRequestError.Error;
            }

            // Any other exception, such as a token body that fails to parse, reports its own
            // message.
            return e.Message;
        }
    }
}
