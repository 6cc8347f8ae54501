// Stand-in for UniRx's Subject, AsyncSubject and ReplaySubject (the package can't be had here): they hand on to System.Reactive's.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UniRx
{
    public sealed class Subject<T> : IObserver<T>, IObservable<T>, IDisposable
    {
        private readonly System.Reactive.Subjects.Subject<T> inner = new System.Reactive.Subjects.Subject<T>();

        public void OnNext(T value)
        {
            inner.OnNext(value);
        }

        public void OnError(Exception error)
        {
            inner.OnError(error);
        }

        public void OnCompleted()
        {
            inner.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return inner.Subscribe(observer);
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public sealed class ReplaySubject<T> : IObserver<T>, IObservable<T>, IDisposable
    {
        private readonly System.Reactive.Subjects.ReplaySubject<T> inner;

        public ReplaySubject()
        {
            inner = new System.Reactive.Subjects.ReplaySubject<T>();
        }

        public ReplaySubject(int bufferSize)
        {
            inner = new System.Reactive.Subjects.ReplaySubject<T>(bufferSize);
        }

        public void OnNext(T value)
        {
            inner.OnNext(value);
        }

        public void OnError(Exception error)
        {
            inner.OnError(error);
        }

        public void OnCompleted()
        {
            inner.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return inner.Subscribe(observer);
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    /// <summary>
    /// Keeps the last value and gives it, with the completion, to every observer. It is its own
    /// awaiter: the continuation resumes on the SynchronizationContext of the code that awaits.
    /// </summary>
    public sealed class AsyncSubject<T> : IObserver<T>, IObservable<T>, IDisposable, INotifyCompletion
    {
        private readonly System.Reactive.Subjects.AsyncSubject<T> inner = new System.Reactive.Subjects.AsyncSubject<T>();

        public bool IsCompleted => inner.IsCompleted;

        public void OnNext(T value)
        {
            inner.OnNext(value);
        }

        public void OnError(Exception error)
        {
            inner.OnError(error);
        }

        public void OnCompleted()
        {
            inner.OnCompleted();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return inner.Subscribe(observer);
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        public AsyncSubject<T> GetAwaiter()
        {
            return this;
        }

        // Throws the source's error, or InvalidOperationException when it completed without a value.
        public T GetResult()
        {
            return inner.GetResult();
        }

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
