// Stand-in for Cysharp's UniTask (the package can't be had here): awaitables over a Task; Delay and WaitUntil run on the engine's player loop.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    // Awaiting resumes on the awaiting code's SynchronizationContext. The default value is completed.
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly Task task;

        internal UniTask(Task task)
        {
            this.task = task;
        }

        internal Task AsTask() => task ?? Task.CompletedTask;

        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        // True when cancelled, false when it ran to the end; other failures are still thrown.
        public UniTask<bool> SuppressCancellationThrow() => new UniTask<bool>(Suppress(AsTask()));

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

        public static UniTask CompletedTask => default(UniTask);

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        // Checks the predicate once per frame, from the next frame on.
        public static UniTask WaitUntil(Func<bool> predicate)
        {
            return new UniTask(PlayerLoopPromise.Run(predicate, CancellationToken.None));
        }

        public static UniTask Delay(int millisecondsDelay, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            return Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayTiming, cancellationToken);
        }

        // Completes in the first frame at which the engine's virtual clock has moved on by the delay.
        public static UniTask Delay(TimeSpan delayTimeSpan, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            var due = Time.time + (float)delayTimeSpan.TotalSeconds;
            return new UniTask(PlayerLoopPromise.Run(() => Time.time >= due, cancellationToken));
        }
    }

    // The default value is completed with default(T).
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> task;

        internal UniTask(Task<T> task)
        {
            this.task = task;
        }

        internal Task<T> AsTask() => task ?? Task.FromResult(default(T));

        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();

        // (true, default) when cancelled, (false, result) otherwise; other failures are still thrown.
        public UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow()
        {
            return new UniTask<(bool IsCanceled, T Result)>(Suppress(AsTask()));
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
    }

    // The return type of fire-and-forget async methods; its builder logs a fault, so Forget has nothing to do.
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public class UniTaskCompletionSource
    {
        private readonly TaskCompletionSource completion = new TaskCompletionSource();

        public UniTask Task => new UniTask(completion.Task);

        public bool TrySetResult() => completion.TrySetResult();
    }

    // The stand-in's player loop has a single update step.
    public enum PlayerLoopTiming
    {
        Update = 8
    }

    // Completes in the first frame where the condition holds. Continuations are posted, so user code
    // does not run while the engine raises its Frame event.
    internal static class PlayerLoopPromise
    {
        internal static Task Run(Func<bool> isDone, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = default(CancellationTokenRegistration);
            Action onFrame = null;
            onFrame = () =>
            {
                if (isDone())
                {
                    EngineHost.Frame -= onFrame;
                    registration.Dispose();
                    completion.TrySetResult();
                }
            };

            EngineHost.Frame += onFrame;
            // A token cancelled already runs this at once.
            registration = cancellationToken.Register(() =>
            {
                EngineHost.Frame -= onFrame;
                completion.TrySetCanceled(cancellationToken);
            });
            return completion.Task;
        }
    }
}
