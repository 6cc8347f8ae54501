// Stand-in for UniRx's Subscribe, AddTo and GetAwaiter extensions (the package can't be had here): they hand on to System.Reactive.
using System;
using UnityEngine;

namespace UniRx
{
    public static class ObservableExtensions
    {
        // As in UniRx, an error that reaches a subscription without onError is thrown.
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
        {
            return System.ObservableExtensions.Subscribe(source, onNext);
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError)
        {
            return System.ObservableExtensions.Subscribe(source, onNext, onError);
        }

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted)
        {
            return System.ObservableExtensions.Subscribe(source, onNext, onCompleted);
        }

        // Awaiting the subject gives the source's last value at completion.
        public static AsyncSubject<T> GetAwaiter<T>(this IObservable<T> source)
        {
            var subject = new AsyncSubject<T>();
            source.Subscribe(subject);
            return subject;
        }
    }

    public static class DisposableExtensions
    {
        // Disposes when the component's GameObject is destroyed (at once if it is gone already).
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (component == null)
            {
                disposable.Dispose();
                return disposable;
            }

            component.gameObject.Destroyed += disposable.Dispose;
            return disposable;
        }
    }
}
