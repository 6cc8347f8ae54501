// Stand-in for Unity's UnityEngine.Application, Debug, Time, Screen and AndroidJavaObject (the engine can't be had here): settable device facts, a log with logMessageReceived, OpenURL as the device's browser, a Java bridge that records its calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11,
        LinuxEditor = 16,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaLocalAreaNetwork = 2,
    }

    public enum SystemLanguage
    {
        Dutch = 9,
        English = 10,
        French = 14,
        German = 15,
        Italian = 21,
        Japanese = 22,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Spanish = 34,
        Swedish = 35,
        Turkish = 37,
        Ukrainian = 38,
        Unknown = 42,
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly HttpClient browser = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        public static event Action<string> deepLinkActivated;

        internal static LogCallback LogHandlers => logMessageReceived;

        internal static Action<string> DeepLinkHandlers => deepLinkActivated;

        /// <summary>
        /// These device facts are read-only in Unity but settable in this stub, so callers and
        /// ResetDefaults can choose them.
        /// </summary>
        public static bool isEditor { get; set; }
        public static RuntimePlatform platform { get; set; }
        public static NetworkReachability internetReachability { get; set; }
        public static SystemLanguage systemLanguage { get; set; }
        public static string absoluteURL { get; set; }
        public static string persistentDataPath { get; set; }
        /// <summary>
        /// Fixed in this stub; Unity gives the version set in the player settings.
        /// </summary>
        public static string version => "1.0.0";

        internal static void ResetDefaults()
        {
            logMessageReceived = null;
            quitting = null;
            deepLinkActivated = null;
            isEditor = true;
            platform = RuntimePlatform.LinuxEditor;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            systemLanguage = SystemLanguage.English;
            absoluteURL = "";
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            Screen.autorotateToPortrait = true;
            Screen.autorotateToPortraitUpsideDown = true;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
        }

        public static void Quit()
        {
            // Unity ignores Quit in the editor; this stub raises quitting there too, once, and
            // ignores later calls.
            if (!EngineHost.QuitRequested)
            {
                EngineHost.QuitRequested = true;
                EngineHost.RaiseEach(quitting, handler => handler());
            }
        }

        /// <summary>The device's browser: loads http(s) pages off the main thread; a redirect to another scheme is a deep link.</summary>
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
                        using var response = await browser.GetAsync(current).ConfigureAwait(false);
                        int status = (int)response.StatusCode;
                        var location = response.Headers.Location;
                        if (status < 300 || status >= 400 || location == null)
                        {
                            return;
                        }
                        var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                        if (!IsHttp(next))
                        {
                            string link = location.IsAbsoluteUri ? location.OriginalString : next.ToString();
                            context.Post(_ => EngineHost.OpenDeepLink(link), null);
                            return;
                        }
                        current = next;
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

        private static bool IsHttp(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, Format(message), null);

        public static void LogWarning(object message) => Write(LogType.Warning, Format(message), null);

        public static void LogError(object message) => Write(LogType.Error, Format(message), null);

        public static void LogException(Exception exception)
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

        private static string Format(object message) => message == null ? "Null" : message.ToString();

        private static void Write(LogType type, string condition, string stackTrace)
        {
            Console.WriteLine(type switch
            {
                LogType.Log => condition,
                LogType.Warning => "[Warning] " + condition,
                LogType.Exception => "[Exception] " + (stackTrace == "" ? condition : stackTrace),
                _ => "[Error] " + condition,
            });
            if (Application.LogHandlers == null)
            {
                return;
            }
            stackTrace ??= new System.Diagnostics.StackTrace(2, false).ToString();
            // Unity raises logMessageReceived on the main thread only; a handler's exception is not logged again.
            Action raise = () => EngineHost.RaiseEach(Application.LogHandlers, handler => handler(condition, stackTrace, type),
                e => Console.WriteLine("[Exception] in logMessageReceived handler: " + e));
            if (EngineHost.IsMainThread)
            {
                raise();
            }
            else
            {
                EngineHost.Post(raise);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(double clock)
        {
            frameCount++;
            time = (float)clock;
        }

        internal static void Reset()
        {
            frameCount = 0;
            time = 0;
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        AutoRotation = 5,
    }

    public static class Screen
    {
        public static ScreenOrientation orientation { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
    }

    public class AndroidJavaObject(string className) : IDisposable
    {
        private static readonly List<(string target, string member, object[] args)> calls = new();

        /// <summary>Every call made through the bridge: the Java class, the member, the arguments.</summary>
        public static IReadOnlyList<(string target, string member, object[] args)> Calls => calls.ToArray();

        private void Record(string member, object[] args) => calls.Add((className, member, args ?? new object[0]));

        internal static void ResetState() => calls.Clear();

        /// <summary>
        /// This stub only records the call; Unity invokes the Java method.
        /// </summary>
        public void Call(string methodName, params object[] args) => Record(methodName, args);

        /// <summary>
        /// Unity runs the Java static method and returns its converted result; here only
        /// getInstance, asked for as an AndroidJavaObject, gives a new bridge for the same class,
        /// and every other call gives default.
        /// </summary>
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            Record(methodName, args);
            if (methodName == "getInstance" && typeof(ReturnType) == typeof(AndroidJavaObject))
            {
                return (ReturnType)(object)new AndroidJavaObject(className);
            }
            return default;
        }

        /// <summary>
        /// Unity reads the Java static field; here only currentActivity, asked for as an
        /// AndroidJavaObject, gives an object, and every other field gives default.
        /// </summary>
        public FieldType GetStatic<FieldType>(string fieldName)
        {
            Record(fieldName, null);
            if (fieldName == "currentActivity" && typeof(FieldType) == typeof(AndroidJavaObject))
            {
                return (FieldType)(object)new AndroidJavaObject("com.unity3d.player.UnityPlayerActivity");
            }
            return default;
        }

        public void SetStatic<FieldType>(string fieldName, FieldType val) => Record(fieldName, new object[] { val });

        /// <summary>
        /// Empty in this stub; Unity releases the Java object's reference.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString() => className;
    }

    public class AndroidJavaClass(string className) : AndroidJavaObject(className)
    {
    }
}
