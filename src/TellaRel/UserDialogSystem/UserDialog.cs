using System;
using System.Collections.Generic;
using valrovia.ViewSystem;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// A dialog answers the request it was given through the observer: OnNext with the result,
    /// then OnCompleted. Its provider shows it before and hides it after.
    /// </summary>
    public abstract class UserDialog<T> : View
    {
        internal void Open(IObserver<T> observer, Dictionary<string, object> parameters)
        {
            OnRequestSubscribed(observer, parameters);
        }

        internal void Dismiss()
        {
            OnRequestDisposed();
        }

        protected abstract void OnRequestSubscribed(IObserver<T> observer, Dictionary<string, object> parameters);

        /// <summary>
        /// The requester no longer wants an answer; the dialog must not use the observer again.
        /// </summary>
        protected abstract void OnRequestDisposed();

        /// <summary>
        /// The platform's back action, which this host does not have.
        /// </summary>
        protected virtual void OnRequestEscaped()
        {
        }
    }
}
