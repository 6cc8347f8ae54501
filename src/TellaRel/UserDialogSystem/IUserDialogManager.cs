using System;
using System.Collections.Generic;

namespace TellaRel.UserDialogSystem
{
    public interface IUserDialogManager
    {
        /// <summary>
        /// Nothing is shown until the result is subscribed to; disposing the subscription takes
        /// the dialog down again.
        /// </summary>
        IObservable<T> Request<T>(Dictionary<string, object> parameters);
    }
}
