using System;

namespace VALROVIA.Backend.Authenticator
{
    public interface IAuthenticatorProvider
    {
        /// <summary>
        /// Raised with the authenticator to use from now on; null after a logout.
        /// </summary>
        event Action<IAuthenticator> OnAuthenticatorSet;
    }
}
