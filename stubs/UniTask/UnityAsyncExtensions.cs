// Stand-in for UniTask's UnityAsyncExtensions (the package can't be had here): awaiting the engine's AsyncOperation and UnityWebRequest.
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        public static UniTask ToUniTask(this AsyncOperation asyncOperation)
        {
            if (asyncOperation.isDone)
            {
                return UniTask.CompletedTask;
            }

            // Posted continuations: the awaiting code does not run inside the engine's raising of
            // completed.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            asyncOperation.completed += _ => completion.TrySetResult();
            return new UniTask(completion.Task);
        }

        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation)
        {
            return asyncOperation.ToUniTask().GetAwaiter();
        }

        /// <summary>
        /// Gives the request when it succeeded and throws UnityWebRequestException otherwise.
        /// </summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation)
        {
            var completion = new TaskCompletionSource<UnityWebRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (asyncOperation.isDone)
            {
                Complete(asyncOperation, completion);
            }
            else
            {
                asyncOperation.completed += _ => Complete(asyncOperation, completion);
            }

            return new UniTask<UnityWebRequest>(completion.Task);
        }

        public static UniTask<UnityWebRequest>.Awaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOperation)
        {
            return asyncOperation.ToUniTask().GetAwaiter();
        }

        private static void Complete(UnityWebRequestAsyncOperation asyncOperation,
            TaskCompletionSource<UnityWebRequest> completion)
        {
            var request = asyncOperation.webRequest;
            if (request.result == UnityWebRequest.Result.Success)
            {
                completion.TrySetResult(request);
            }
            else
            {
                completion.TrySetException(new UnityWebRequestException(request));
            }
        }
    }
}
