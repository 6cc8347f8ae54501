// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (the engine can't be had here): HTTP on HttpClient off the main thread, done on the main thread in a Tick.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation(UnityWebRequest request) : AsyncOperation
    {
        public UnityWebRequest webRequest { get; } = request;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            ProtocolError,
        }

        private static readonly HttpClient client = new(new SocketsHttpHandler { MaxAutomaticRedirections = 32, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly Dictionary<string, string> requestHeaders = new();
        private readonly string url;
        private readonly string method;
        private readonly byte[] body;
        private readonly string contentType;

        private UnityWebRequest(string url, string method, byte[] body, string contentType)
        {
            this.url = url;
            this.method = method;
            // An empty body is not sent at all, as Unity leaves out the upload handler.
            this.body = body?.Length > 0 ? body : null;
            this.contentType = contentType;
        }

        public DownloadHandler downloadHandler { get; } = new();
        public Result result { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new(uri, "GET", null, null);

        public static UnityWebRequest Post(string uri, WWWForm formData) => new(uri, "POST", formData?.data, "application/x-www-form-urlencoded");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new(uri, "POST", Encoding.UTF8.GetBytes(postData ?? ""), contentType);

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        /// <summary>
        /// A second call sends the request again here. Unity throws InvalidOperationException when
        /// the same request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            var context = EngineHost.MainContext;
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                context.Post(_ => Finish(new Outcome("Cannot resolve destination host"), operation), null);
                return operation;
            }
            int generation = EngineHost.HttpBegin();
            Task.Run(async () =>
            {
                var outcome = await Execute().ConfigureAwait(false);
                context.Post(_ => Finish(outcome, operation), null);
                EngineHost.HttpEnd(generation);
            });
            return operation;
        }

        /// <summary>
        /// Disposing does nothing here, so a request in flight still completes. Unity's Dispose
        /// releases the request and its handlers.
        /// </summary>
        public void Dispose()
        {
        }

        private sealed record Outcome(string Error, long Code = 0, string Reason = null, byte[] Body = null);

        private async Task<Outcome> Execute()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), new Uri(url, UriKind.Absolute));
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
                }
                foreach (var header in requestHeaders)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(message).ConfigureAwait(false);
                var answer = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return new Outcome(null, (int)response.StatusCode, response.ReasonPhrase, answer);
            }
            catch (HttpRequestException e)
            {
                var socket = e.InnerException as SocketException ?? e.InnerException?.InnerException as SocketException;
                string text = socket?.SocketErrorCode == SocketError.HostNotFound || socket?.SocketErrorCode == SocketError.NoData
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                return new Outcome(text);
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException)
            {
                // A malformed URL or content type reaches no host.
                return new Outcome("Cannot resolve destination host");
            }
            catch (Exception e)
            {
                return new Outcome(e.Message);
            }
        }

        private void Finish(Outcome outcome, UnityWebRequestAsyncOperation operation)
        {
            downloadHandler.data = outcome.Body;
            if (outcome.Error != null)
            {
                result = Result.ConnectionError;
                error = outcome.Error;
            }
            else if (outcome.Code >= 200 && outcome.Code < 300)
            {
                result = Result.Success;
            }
            else
            {
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + outcome.Code + " " + outcome.Reason;
            }
            operation.Complete();
        }
    }
}
