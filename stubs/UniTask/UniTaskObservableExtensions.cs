// Stand-in for UniTask's IObservable<T>.ToUniTask (the package can't be had here): the first value, or the last one at completion.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskObservableExtensions
    {
        /// <summary>
        /// With useFirstValue the first value completes the task and ends the subscription;
        /// otherwise the last value completes it when the source completes. A source that
        /// completes without a value fails with InvalidOperationException; cancelling the token
        /// ends the subscription and cancels the task.
        /// </summary>
        public static UniTask<T> ToUniTask<T>(this IObservable<T> source, bool useFirstValue = false,
            CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return new UniTask<T>(Task.FromCanceled<T>(cancellationToken));
            }

            var observer = new ToUniTaskObserver<T>(useFirstValue, cancellationToken);
            observer.Attach(source.Subscribe(observer));
            return new UniTask<T>(observer.Task);
        }

        private sealed class ToUniTaskObserver<T> : IObserver<T>
        {
            private readonly TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
            private readonly bool useFirstValue;
            private readonly CancellationTokenRegistration registration;
            private readonly object gate = new object();
            private IDisposable subscription;
            private bool ended;
            private bool hasValue;
            private T latestValue;

            public ToUniTaskObserver(bool useFirstValue, CancellationToken cancellationToken)
            {
                this.useFirstValue = useFirstValue;
                if (cancellationToken.CanBeCanceled)
                {
                    registration = cancellationToken.Register(() =>
                    {
                        End();
                        completion.TrySetCanceled(cancellationToken);
                    });
                }
            }

            public Task<T> Task => completion.Task;

            // The source may have answered during Subscribe already; then its subscription is ended
            // as soon as it is known.
            public void Attach(IDisposable sourceSubscription)
            {
                bool endNow;
                lock (gate)
                {
                    subscription = sourceSubscription;
                    endNow = ended;
                }

                if (endNow)
                {
                    sourceSubscription?.Dispose();
                }
            }

            public void OnNext(T value)
            {
                if (useFirstValue)
                {
                    End();
                    completion.TrySetResult(value);
                    return;
                }

                hasValue = true;
                latestValue = value;
            }

            public void OnError(Exception error)
            {
                End();
                completion.TrySetException(error);
            }

            public void OnCompleted()
            {
                End();
                if (hasValue)
                {
                    completion.TrySetResult(latestValue);
                }
                else
                {
                    completion.TrySetException(new InvalidOperationException("Sequence has no elements"));
                }
            }

            private void End()
            {
                IDisposable toDispose;
                lock (gate)
                {
                    if (ended)
                    {
                        return;
                    }

                    ended = true;
                    toDispose = subscription;
                    subscription = null;
                }

                registration.Dispose();
                toDispose?.Dispose();
            }
        }
    }
}
