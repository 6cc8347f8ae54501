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

        public static IObservable<T> Return<T>(T value)
        {
            return System.Reactive.Linq.Observable.Return(value, System.Reactive.Concurrency.Scheduler.Immediate);
        }

        public static IObservable<T> Throw<T>(Exception error)
        {
            return System.Reactive.Linq.Observable.Throw<T>(error, System.Reactive.Concurrency.Scheduler.Immediate);
        }

        /// <summary>
        /// True when the application is paused, false when it resumes, from the engine's pause event.
        /// </summary>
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
