// Stand-in for Unity's UnityEngine.Application, Debug, Time and Screen (the engine can't be had here): settable device facts, a log with logMessageReceived, OpenURL as the device's browser.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hugarian = 18,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42,
        Hindi = 43,
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Plain fields behind the events so that EngineHost.Reset can clear them.
        internal static LogCallback logMessageReceivedHandlers;
        internal static Action quittingHandlers;
        internal static Action<string> deepLinkHandlers;

        private static readonly HttpClient browser = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        });

        public static event LogCallback logMessageReceived
        {
            add => logMessageReceivedHandlers += value;
            remove => logMessageReceivedHandlers -= value;
        }

        public static event Action quitting
        {
            add => quittingHandlers += value;
            remove => quittingHandlers -= value;
        }

        public static event Action<string> deepLinkActivated
        {
            add => deepLinkHandlers += value;
            remove => deepLinkHandlers -= value;
        }

        public static bool isEditor { get; set; } = true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxEditor;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static string absoluteURL { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static string version { get; set; } = "1.0.0";

        internal static void ResetDefaults()
        {
            isEditor = true;
            platform = RuntimePlatform.LinuxEditor;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            systemLanguage = SystemLanguage.English;
            absoluteURL = "";
            version = "1.0.0";
        }

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            if (EngineHost.QuitRequested)
            {
                return;
            }
            EngineHost.QuitRequested = true;
            var handlers = quittingHandlers;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// The device's browser: logs the URL and loads http(s) pages off the main thread, following
        /// redirects; a redirect to another scheme is handed to the app as a deep link.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsHttp(uri))
            {
                return;
            }
            if (internetReachability == NetworkReachability.NotReachable)
            {
                Debug.LogWarning("The browser could not load " + url + ": the device has no network.");
                return;
            }
            var context = EngineHost.MainContext;
            int generation = EngineHost.HttpBegin();
            Task.Run(async () =>
            {
                try
                {
                    var current = uri;
                    for (int hop = 0; hop < 20; hop++)
                    {
                        using (var response = await browser.GetAsync(current).ConfigureAwait(false))
                        {
                            int status = (int)response.StatusCode;
                            var location = response.Headers.Location;
                            if (status < 300 || status >= 400 || location == null)
                            {
                                return;
                            }
                            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                            if (IsHttp(next))
                            {
                                current = next;
                                continue;
                            }
                            string link = location.IsAbsoluteUri ? location.OriginalString : next.ToString();
                            context.Post(_ => EngineHost.OpenDeepLink(link), null);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    context.Post(_ => Debug.LogWarning("The browser could not load " + url + ": " + e.Message), null);
                }
                finally
                {
                    EngineHost.HttpEnd(generation);
                }
            });
        }

        private static bool IsHttp(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, Format(message), null);
        }

        public static void Log(object message, Object context)
        {
            Write(LogType.Log, Format(message), null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, Format(message), null);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, Format(message), null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, Format(message), null);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, Format(message), null);
        }

        public static void LogException(Exception exception)
        {
            LogException(exception, null);
        }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                Write(LogType.Exception, "Exception: null", "");
                return;
            }
            var type = exception.GetType();
            string typeName = type.Namespace == "System" ? type.Name : type.FullName;
            Write(LogType.Exception, typeName + ": " + exception.Message, exception.ToString());
        }

        private static string Format(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        private static void Write(LogType type, string condition, string stackTrace)
        {
            switch (type)
            {
                case LogType.Log:
                    Console.WriteLine(condition);
                    break;
                case LogType.Warning:
                    Console.WriteLine("[Warning] " + condition);
                    break;
                case LogType.Exception:
                    Console.WriteLine("[Exception] " + (string.IsNullOrEmpty(stackTrace) ? condition : stackTrace));
                    break;
                default:
                    Console.WriteLine("[Error] " + condition);
                    break;
            }
            if (Application.logMessageReceivedHandlers == null)
            {
                return;
            }
            stackTrace ??= new System.Diagnostics.StackTrace(2, false).ToString();
            if (EngineHost.IsMainThread)
            {
                Raise(condition, stackTrace, type);
            }
            else
            {
                // Unity raises logMessageReceived on the main thread only.
                EngineHost.Post(() => Raise(condition, stackTrace, type));
            }
        }

        private static void Raise(string condition, string stackTrace, LogType type)
        {
            var handlers = Application.logMessageReceivedHandlers;
            if (handlers == null)
            {
                return;
            }
            foreach (Application.LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Exception] in logMessageReceived handler: " + e);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds, double clock)
        {
            frameCount++;
            deltaTime = seconds;
            unscaledDeltaTime = seconds;
            time = (float)clock;
            unscaledTime = (float)clock;
            realtimeSinceStartup = (float)clock;
        }

        internal static void Reset()
        {
            frameCount = 0;
            deltaTime = 0;
            unscaledDeltaTime = 0;
            time = 0;
            unscaledTime = 0;
            realtimeSinceStartup = 0;
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
    }

    public static class Screen
    {
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;

        internal static void ResetDefaults()
        {
            orientation = ScreenOrientation.LandscapeLeft;
            autorotateToPortrait = true;
            autorotateToPortraitUpsideDown = true;
            autorotateToLandscapeLeft = true;
            autorotateToLandscapeRight = true;
        }
    }
}
