// Stand-in for UniTask's UniTaskExtensions.Forget (the package can't be had here): logs a fault, not a cancellation.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            LogFaultWhenDone(task.AsTask());
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            LogFaultWhenDone(task.AsTask());
        }

        // The report runs on the caller's SynchronizationContext, the main thread in the engine.
        private static void LogFaultWhenDone(Task task)
        {
            if (task.IsCompleted)
            {
                LogFault(task);
                return;
            }

            var awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() => LogFault(task));
        }

        private static void LogFault(Task task)
        {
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
}
