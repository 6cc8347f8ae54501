// Stand-in for UniTask's Unity extensions (the package can't be had here): awaiting the engine's operations, a token cancelled on destroy.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        // Continuations are posted, so awaiting code does not run while the engine raises completed.
        public static UniTask ToUniTask(this AsyncOperation asyncOperation)
        {
            if (asyncOperation.isDone)
            {
                return UniTask.CompletedTask;
            }

            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            asyncOperation.completed += _ => completion.TrySetResult();
            return new UniTask(completion.Task);
        }

        // Gives the request when it succeeded and throws UnityWebRequestException otherwise.
        public static TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation asyncOperation)
        {
            var completion = new TaskCompletionSource<UnityWebRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (asyncOperation.isDone)
            {
                Complete(asyncOperation.webRequest, completion);
            }
            else
            {
                asyncOperation.completed += _ => Complete(asyncOperation.webRequest, completion);
            }

            return completion.Task.GetAwaiter();
        }

        private static void Complete(UnityWebRequest request, TaskCompletionSource<UnityWebRequest> completion)
        {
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

    // A failed request, read when it failed.
    public class UnityWebRequestException : Exception
    {
        /// <summary>
        /// This stub keeps only Result, Error and Text; UniTask's exception also carries the
        /// request itself, its response code and its response headers.
        /// </summary>
        public UnityWebRequestException(UnityWebRequest unityWebRequest)
        {
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            Text = unityWebRequest.downloadHandler?.text;
        }

        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }

        public override string Message => string.IsNullOrWhiteSpace(Text) ? Error : Error + Environment.NewLine + Text;
    }

    public static class UniTaskCancellationExtensions
    {
        private static readonly ConditionalWeakTable<GameObject, CancellationTokenSource> sources =
            new ConditionalWeakTable<GameObject, CancellationTokenSource>();

        // One token per GameObject; already cancelled for a destroyed component.
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            if (component == null)
            {
                return new CancellationToken(true);
            }

            return sources.GetValue(component.gameObject, gameObject =>
            {
                var source = new CancellationTokenSource();
                gameObject.Destroyed += source.Cancel;
                return source;
            }).Token;
        }
    }
}
