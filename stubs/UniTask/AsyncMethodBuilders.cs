// Stand-in for UniTask's async method builders (the package can't be had here): they hand on to AsyncTaskMethodBuilder.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskMethodBuilder Create() => default;

        /// <summary>
        /// The UniTask made here wraps a plain Task, so unlike UniTask, which allows only one await
        /// per task, it can be awaited more than once.
        /// </summary>
        public UniTask Task => new UniTask(builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);

        public void SetResult() => builder.SetResult();

        public void SetException(Exception exception) => builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> builder;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task => new UniTask<T>(builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);

        public void SetResult(T result) => builder.SetResult(result);

        public void SetException(Exception exception) => builder.SetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder builder;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine)
            where TStateMachine : IAsyncStateMachine => builder.Start(ref stateMachine);

        public void SetStateMachine(IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);

        public void SetResult() => builder.SetResult();

        // Nobody awaits a UniTaskVoid, so a fault (not a cancellation) is logged here, as UniTask does.
        public void SetException(Exception exception)
        {
            // Unlike UniTask, there is no UniTaskScheduler.UnobservedTaskException hook here:
            // every fault goes straight to Debug.LogException.
            if (!(exception is OperationCanceledException))
            {
                Debug.LogException(exception);
            }

            builder.SetResult();
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine => builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
