// Stand-in for UniTask's Forget and IObservable<T>.ToUniTask (the package can't be had here): over Task and System.Reactive.
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => LogFaultWhenDone(task.AsTask());

        public static void Forget<T>(this UniTask<T> task) => LogFaultWhenDone(task.AsTask());

        // Logs a fault, not a cancellation; a pending task on the caller's SynchronizationContext.
        private static void LogFaultWhenDone(Task task)
        {
            if (!task.IsCompleted)
            {
                task.GetAwaiter().OnCompleted(() => LogFaultWhenDone(task));
                return;
            }

            if (!task.IsFaulted)
            {
                return;
            }

            foreach (var exception in task.Exception.InnerExceptions)
            {
                if (!(exception is OperationCanceledException))
                {
                    Debug.LogException(exception);
                }
            }
        }
    }

    public static class UniTaskObservableExtensions
    {
        // The first value, or the last one at completion; none fails with InvalidOperationException.
        // Cancelling the token ends the subscription and cancels the task.
        public static UniTask<T> ToUniTask<T>(this IObservable<T> source, bool useFirstValue = false,
            CancellationToken cancellationToken = default)
        {
            var value = useFirstValue ? source.FirstAsync() : source.LastAsync();
            return new UniTask<T>(value.ToTask(cancellationToken));
        }
    }
}
