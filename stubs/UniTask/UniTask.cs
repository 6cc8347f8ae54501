// Stand-in for Cysharp's UniTask (the package can't be had here): an awaitable async return type over a Task.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// A UniTask hands on to a Task; awaiting it captures the SynchronizationContext, so code
    /// awaiting on the engine's main thread resumes there. The default value is a completed task.
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        private readonly Task task;

        internal UniTask(Task task)
        {
            this.task = task;
        }

        internal Task AsTask()
        {
            return task ?? Task.CompletedTask;
        }

        public Awaiter GetAwaiter()
        {
            return new Awaiter(task);
        }

        /// <summary>
        /// Completes with true when the task was cancelled and with false when it ran to the end;
        /// any other failure is still thrown.
        /// </summary>
        public UniTask<bool> SuppressCancellationThrow()
        {
            if (task == null)
            {
                return UniTask.FromResult(false);
            }

            return new UniTask<bool>(Suppress(task));
        }

        private static async Task<bool> Suppress(Task task)
        {
            try
            {
                await task;
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;

            internal Awaiter(Task task)
            {
                this.task = task;
            }

            public bool IsCompleted => task == null || task.IsCompleted;

            public void GetResult()
            {
                task?.GetAwaiter().GetResult();
            }

            public void OnCompleted(Action continuation)
            {
                (task ?? Task.CompletedTask).GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                (task ?? Task.CompletedTask).GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    /// <summary>
    /// A UniTask with a result, over a Task&lt;T&gt;. The default value is completed with default(T).
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> task;

        internal UniTask(Task<T> task)
        {
            this.task = task;
        }

        internal Task<T> AsTask()
        {
            return task ?? Task.FromResult(default(T));
        }

        public Awaiter GetAwaiter()
        {
            return new Awaiter(task);
        }

        /// <summary>
        /// Completes with (true, default) when the task was cancelled and with (false, result)
        /// otherwise; any other failure is still thrown.
        /// </summary>
        public UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow()
        {
            if (task == null)
            {
                return UniTask.FromResult((false, default(T)));
            }

            return new UniTask<(bool IsCanceled, T Result)>(Suppress(task));
        }

        private static async Task<(bool IsCanceled, T Result)> Suppress(Task<T> task)
        {
            try
            {
                return (false, await task);
            }
            catch (OperationCanceledException)
            {
                return (true, default(T));
            }
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task<T> task;

            internal Awaiter(Task<T> task)
            {
                this.task = task;
            }

            public bool IsCompleted => task == null || task.IsCompleted;

            public T GetResult()
            {
                return task == null ? default(T) : task.GetAwaiter().GetResult();
            }

            public void OnCompleted(Action continuation)
            {
                (task ?? Task.FromResult(default(T))).GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                (task ?? Task.FromResult(default(T))).GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    /// <summary>
    /// The return type of fire-and-forget async methods. A fault is logged when it happens (as
    /// UniTask reports it as unobserved), so Forget has nothing left to do.
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }
}
