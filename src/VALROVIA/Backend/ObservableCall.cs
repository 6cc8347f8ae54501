/*
 * Wraps an async call as an observable for the backend code. Each subscription starts its own run
 * of the call, with its own cancellation source that disposing the subscription sets. That token
 * only decides whether the outcome still reaches the observer.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UniRx;

namespace VALROVIA.Backend
{
    internal static class ObservableCall
    {
        /// <summary>
        /// Runs the call once per subscriber and emits its one result; disposing the subscription
        /// drops the result but does not stop the request.
        /// </summary>
        public static IObservable<T> From<T>(Func<UniTask<T>> call)
        {
            return Observable.Create<T>(observer =>
            {
                var cancellation = new CancellationTokenSource();
                // The call is never given the token. Forget leaves the task unobserved, so Run
                // catches every exception itself.
                Run(call, observer, cancellation.Token).Forget();
                return Disposable.Create(cancellation.Cancel);
            });
        }

        private static async UniTaskVoid Run<T>(Func<UniTask<T>> call, IObserver<T> observer, CancellationToken cancellationToken)
        {
            T result;
            try
            {
                result = await call();
            }
            catch (Exception e)
            {
                // A failure after disposal is dropped, since nothing is listening anymore.
                if (!cancellationToken.IsCancellationRequested)
                {
                    observer.OnError(e);
                }

                return;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            observer.OnNext(result);
            observer.OnCompleted();
        }
    }
}
