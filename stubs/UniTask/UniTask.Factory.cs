// Stand-in for UniTask's static factories (the package can't be had here): Delay and WaitUntil run on the engine's player loop.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static UniTask CompletedTask => default(UniTask);

        public static UniTask<T> FromResult<T>(T value)
        {
            return new UniTask<T>(Task.FromResult(value));
        }

        /// <summary>
        /// Checks the predicate once per frame, from the next frame on, and completes when it is true.
        /// </summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            return new UniTask(PlayerLoopPromise.Run(predicate, cancellationToken));
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);
        }

        /// <summary>
        /// Completes in the first frame at which the engine's virtual clock has moved on by the delay.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayTimeSpan < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delayTimeSpan), "Delay does not allow minus delayTimeSpan.");
            }

            var due = Time.time + (float)delayTimeSpan.TotalSeconds;
            return new UniTask(PlayerLoopPromise.Run(() => Time.time >= due, cancellationToken));
        }
    }

    // The stand-in's player loop has a single update step, so one timing is all there is.
    public enum PlayerLoopTiming
    {
        Update = 8
    }

    /// <summary>
    /// A task that the engine's frames drive: it completes in the first frame where the condition
    /// holds. Continuations are posted rather than run inside the Frame event, so user code does not
    /// run while the engine is raising it.
    /// </summary>
    internal static class PlayerLoopPromise
    {
        internal static Task Run(Func<bool> isDone, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }

            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = default(CancellationTokenRegistration);
            Action onFrame = null;
            onFrame = () =>
            {
                bool done;
                try
                {
                    done = isDone();
                }
                catch (Exception e)
                {
                    EngineHost.Frame -= onFrame;
                    registration.Dispose();
                    completion.TrySetException(e);
                    return;
                }

                if (done)
                {
                    EngineHost.Frame -= onFrame;
                    registration.Dispose();
                    completion.TrySetResult();
                }
            };

            EngineHost.Frame += onFrame;
            if (cancellationToken.CanBeCanceled)
            {
                registration = cancellationToken.Register(() =>
                {
                    EngineHost.Frame -= onFrame;
                    completion.TrySetCanceled(cancellationToken);
                });
            }

            return completion.Task;
        }
    }
}
