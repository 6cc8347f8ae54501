// Stand-in for UniRx's Observable factories (the package can't be had here): they hand on to System.Reactive.
using System;
using UnityEngine;

namespace UniRx
{
    public static class Observable
    {
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe)
        {
            return System.Reactive.Linq.Observable.Create(subscribe);
        }

        // True when the application is paused, false when it resumes.
        public static IObservable<bool> EveryApplicationPause()
        {
            return System.Reactive.Linq.Observable.Create<bool>(observer =>
            {
                Action<bool> handler = observer.OnNext;
                EngineHost.ApplicationPause += handler;
                return System.Reactive.Disposables.Disposable.Create(() => EngineHost.ApplicationPause -= handler);
            });
        }
    }
}
