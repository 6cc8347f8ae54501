using System;
using Cysharp.Threading.Tasks;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// The app's backend. Failed calls throw (or fail the observable with)
    /// Cysharp.Threading.Tasks.UnityWebRequestException, whose Text holds the error body.
    /// </summary>
    public interface ITellaRelService
    {
        /// <summary>
        /// Creates a new anonymous account and signs it in.
        /// </summary>
        UniTask<AuthorizationToken> CreateStubUser();

        /// <summary>
        /// Signs in with an account another app saved in the shared keystore.
        /// </summary>
        IObservable<AuthorizationToken> SharedLoginTokenExchange(string idToken, string deviceSecret, string clientId);

        /// <summary>
        /// The signed-in user's account, entitlements and coupons.
        /// </summary>
        IObservable<UserData> GetUserData(string userId);
    }
}
