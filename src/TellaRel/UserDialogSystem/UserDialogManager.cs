using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// Hands each request to the provider among its children that answers that result type.
    /// </summary>
    public class UserDialogManager : MonoBehaviour, IUserDialogManager
    {
        public IObservable<T> Request<T>(Dictionary<string, object> parameters)
        {
            return Observable.Create<T>(observer =>
            {
                // Providers may sit on inactive objects; they only wait there until asked.
                var provider = GetComponentInChildren<UserDialogProvider<T>>(true);
                return provider.Enqueue(observer, parameters);
            });
        }
    }
}
