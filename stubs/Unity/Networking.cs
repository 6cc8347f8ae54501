// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest and UnityEngine.WWWForm (the engine can't be had here): HTTP on HttpClient off the main thread, done on the main thread in a Tick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            { "Content-Type", "application/x-www-form-urlencoded" },
        };

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&",
            fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }
}

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }

        public bool isDone { get; internal set; }

        public string text => data == null ? "" : Encoding.UTF8.GetString(data);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            UseCookies = false,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private CancellationTokenSource cancellation;
        private bool sent;
        private bool aborted;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url) : this()
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            var data = formData?.data;
            if (data != null && data.Length > 0)
            {
                request.uploadHandler = new UploadHandlerRaw(data) { contentType = "application/x-www-form-urlencoded" };
            }
            return request;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (!string.IsNullOrEmpty(postData))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) { contentType = contentType };
            }
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a Request header with a null");
            }
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            return requestHeaders.TryGetValue(name, out var value) ? value : null;
        }

        public string GetResponseHeader(string name)
        {
            return responseHeaders != null && responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its state cannot be changed");
            }
            sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            var context = EngineHost.MainContext;
            cancellation = new CancellationTokenSource();
            if (timeout > 0)
            {
                cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException || e is InvalidOperationException)
            {
                context.Post(_ => Finish(new Outcome { Error = "Cannot resolve destination host" }, operation), null);
                return operation;
            }
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                // The device has no network: the request fails as it would there.
                context.Post(_ => Finish(new Outcome { Error = "Cannot resolve destination host" }, operation), null);
                return operation;
            }
            int generation = EngineHost.HttpBegin();
            var token = cancellation.Token;
            Task.Run(async () =>
            {
                var outcome = await Execute(message, token).ConfigureAwait(false);
                context.Post(_ => Finish(outcome, operation), null);
                EngineHost.HttpEnd(generation);
            });
            return operation;
        }

        public void Abort()
        {
            if (sent && !isDone)
            {
                aborted = true;
                cancellation?.Cancel();
            }
        }

        public void Dispose()
        {
            Abort();
        }

        private HttpRequestMessage BuildMessage()
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("Cannot send a request with no URL");
            }
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), new Uri(url, UriKind.Absolute));
            var body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                string contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }
            foreach (var header in requestHeaders)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private sealed class Outcome
        {
            public long Code;
            public string Reason;
            public byte[] Body;
            public Dictionary<string, string> Headers;
            public string Error;
        }

        private static async Task<Outcome> Execute(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (var response = await client.SendAsync(message, token).ConfigureAwait(false))
                {
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                    {
                        headers[header.Key] = string.Join(", ", header.Value);
                    }
                    return new Outcome
                    {
                        Code = (int)response.StatusCode,
                        Reason = response.ReasonPhrase,
                        Body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false),
                        Headers = headers,
                    };
                }
            }
            catch (OperationCanceledException)
            {
                return new Outcome { Error = "Request timeout" };
            }
            catch (HttpRequestException e)
            {
                var socket = e.InnerException as SocketException ?? e.InnerException?.InnerException as SocketException;
                string text = socket?.SocketErrorCode == SocketError.HostNotFound || socket?.SocketErrorCode == SocketError.NoData
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                return new Outcome { Error = text };
            }
            catch (Exception e)
            {
                return new Outcome { Error = e.Message };
            }
        }

        private void Finish(Outcome outcome, UnityWebRequestAsyncOperation operation)
        {
            responseCode = outcome.Code;
            responseHeaders = outcome.Headers;
            if (downloadHandler != null)
            {
                downloadHandler.data = outcome.Body;
                downloadHandler.isDone = true;
            }
            if (aborted)
            {
                result = Result.ConnectionError;
                error = "Request aborted";
            }
            else if (outcome.Error != null)
            {
                result = Result.ConnectionError;
                error = outcome.Error;
            }
            else if (outcome.Code >= 200 && outcome.Code < 300)
            {
                result = Result.Success;
                error = null;
            }
            else
            {
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + outcome.Code + " " + outcome.Reason;
            }
            isDone = true;
            operation.Complete();
        }
    }
}
