// Stand-in for UniRx's AsyncSubject (the package can't be had here): it hands on to System.Reactive's.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UniRx
{
    // Keeps the last value and gives it, with the completion, to every observer. It is its own
    // awaiter: the continuation resumes on the SynchronizationContext of the code that awaits.
    public sealed class AsyncSubject<T> : IObserver<T>, IObservable<T>, INotifyCompletion
    {
        private readonly System.Reactive.Subjects.AsyncSubject<T> inner = new System.Reactive.Subjects.AsyncSubject<T>();

        public bool IsCompleted => inner.IsCompleted;

        public void OnNext(T value) => inner.OnNext(value);

        public void OnError(Exception error) => inner.OnError(error);

        public void OnCompleted() => inner.OnCompleted();

        public IDisposable Subscribe(IObserver<T> observer) => inner.Subscribe(observer);

        public AsyncSubject<T> GetAwaiter() => this;

        // Throws the source's error, or InvalidOperationException when it completed without a value.
        public T GetResult() => inner.GetResult();

        public void OnCompleted(Action continuation)
        {
            var context = SynchronizationContext.Current;
            Action resume = () =>
            {
                if (context != null)
                {
                    context.Post(_ => continuation(), null);
                }
                else
                {
                    continuation();
                }
            };
            System.ObservableExtensions.Subscribe(inner, _ => { }, _ => resume(), resume);
        }
    }
}
