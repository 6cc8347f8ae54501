// Stand-in for UniTask's UniTaskCompletionSource (the package can't be had here): hands on to TaskCompletionSource.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource
    {
        private readonly TaskCompletionSource completion = new TaskCompletionSource();

        public UniTask Task => new UniTask(completion.Task);

        public bool TrySetResult()
        {
            return completion.TrySetResult();
        }

        public bool TrySetException(Exception exception)
        {
            return completion.TrySetException(exception);
        }

        public bool TrySetCanceled(CancellationToken cancellationToken = default)
        {
            return completion.TrySetCanceled(cancellationToken);
        }
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> completion = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(completion.Task);

        public bool TrySetResult(T result)
        {
            return completion.TrySetResult(result);
        }

        public bool TrySetException(Exception exception)
        {
            return completion.TrySetException(exception);
        }

        public bool TrySetCanceled(CancellationToken cancellationToken = default)
        {
            return completion.TrySetCanceled(cancellationToken);
        }
    }
}
