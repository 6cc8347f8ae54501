// Stand-in for UniTask's UnityWebRequestException (the package can't be had here): a failed request, read when it failed.
using System;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public class UnityWebRequestException : Exception
    {
        private string message;

        public UnityWebRequestException(UnityWebRequest unityWebRequest)
        {
            UnityWebRequest = unityWebRequest;
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            ResponseCode = unityWebRequest.responseCode;
            Text = unityWebRequest.downloadHandler?.text;
        }

        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }

        public override string Message
        {
            get
            {
                if (message == null)
                {
                    message = string.IsNullOrWhiteSpace(Text) ? Error : Error + Environment.NewLine + Text;
                }

                return message;
            }
        }
    }
}
