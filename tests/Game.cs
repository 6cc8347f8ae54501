using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BackendStandIn;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TellaRel;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VALROVIA.Backend.OAuth;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Starts the program as the example does (scenes, TellaRelIntro, the player loop) against an
    /// in-process backend stand-in on a free port; the settings file is copied with that port.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Each Game gets its own resource copy, which EngineHost.Reset uses as the resource root,
        /// so EditSettings never changes the build's own files.
        /// </summary>
        private readonly string resources = TempFolder();

        public Game(string account = "alice")
        {
            // Port 0 is passed and Backend.Port is read back, so the rewritten files point at this
            // instance and not at a fixed port.
            Backend = BackendServer.Start(0, account);
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(resources, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Resources"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var text = File.ReadAllText(file).Replace("127.0.0.1:5080", "127.0.0.1:" + Backend.Port);
                File.WriteAllText(target, text);
            }
        }

        /// <summary>Changes the shipped settings for the next start.</summary>
        public void EditSettings(Func<string, string> edit)
        {
            var path = Path.Combine(resources, "TellaRelProductSettings.json");
            File.WriteAllText(path, edit(File.ReadAllText(path)));
        }

        /// <summary>Changes the saved session (as an older run or another clock would have left it).</summary>
        public void EditSession(Action<JObject> edit)
        {
            // File.ReadAllText throws here until a run has saved session.json into DataPath, so
            // call this after a Start that signed in.
            var path = Path.Combine(DataPath, "session.json");
            var session = JObject.Parse(File.ReadAllText(path));
            edit(session);
            File.WriteAllText(path, session.ToString());
        }

        public BackendServer Backend { get; }
        /// <summary>
        /// DataPath is kept across Start calls, so a restart reads whatever the previous run saved.
        /// </summary>
        public string DataPath { get; } = TempFolder();
        public List<string> Log { get; } = new List<string>();
        public TellaRelManager Manager => TellaRelManager.Instance;

        /// <summary>Starts (or restarts) the app with the same data folder.</summary>
        public Game Start(string url = "", Action beforeLoad = null)
        {
            EngineHost.Reset(DataPath, resources);
            // Clearing the log makes Logged and Until's failure message reflect only the current
            // start.
            Log.Clear();
            Application.logMessageReceived += (condition, stackTrace, type) => Log.Add(condition);
            Application.absoluteURL = url;
            // This runs after the engine reset and the URL are set but before the scenes are
            // registered and loaded, so it can prepare state that the intro scene reads.
            beforeLoad?.Invoke();
            Example.Scenes.Register();
            SceneManager.LoadSceneAsync("TellaRelIntro");
            return this;
        }

        public void Until(Func<bool> condition, string what, float seconds = 60f)
        {
            // RunUntil returns false when the time runs out; the assertion message then includes
            // the last 12 log lines.
            Assert.True(EngineHost.RunUntil(condition, seconds),
                "timed out waiting for " + what + "; last log lines:\n" + string.Join("\n", Log.TakeLast(12)));
        }

        public bool Logged(string text) => Log.Any(line => line.Contains(text));

        public string[] SceneNames() => SceneManager.GetAllScenes().Select(scene => scene.name).ToArray();

        public bool SceneLoaded(string name) => SceneNames().Contains(name);

        /// <summary>
        /// Because activeInHierarchy is required, an object under an inactive parent counts as not
        /// shown.
        /// </summary>
        public bool Shown(string name) => EngineHost.LiveObjects.Any(go => go.name == name && go.activeInHierarchy);

        /// <summary>
        /// When several buttons share a name, the first one found wins; null when there is none,
        /// which Click waits out.
        /// </summary>
        public Button Button(string name) => Object.FindObjectsOfType<Button>().FirstOrDefault(button => button.gameObject.name == name);

        public string Text(string name) => Object.FindObjectsOfType<Text>().FirstOrDefault(text => text.gameObject.name == name)?.text;

        public void Click(string name)
        {
            Until(() => Button(name) != null, "button " + name);
            // A touch lands on a later frame than the one that showed the button (its Start wires it).
            EngineHost.Tick();
            Button(name).onClick.Invoke();
        }

        public Game StartAsGuest(Action beforeLoad = null)
        {
            Start(beforeLoad: beforeLoad);
            Until(() => Button("LoginOrSignup") != null, "the subscription menu");
            return this;
        }

        /// <summary>The browser sign-in of the account that the backend's sign-in page approves.</summary>
        public AuthorizationToken SignInOnTheWeb()
        {
            AuthorizationToken token = null;
            Action<AuthorizationToken> onSuccess = t => token = t;
            Manager.LoginAccessController.OnSuccessfulAuthentication += onSuccess;
            Manager.LoginAccessController.AttemptAuthenticate();
            Until(() => token != null, "the browser sign-in");
            Manager.LoginAccessController.OnSuccessfulAuthentication -= onSuccess;
            return token;
        }

        /// <summary>Presses the parent gate's buttons in the order its instruction names.</summary>
        public void PassParentGate()
        {
            Until(() => Text("Instruction") != null, "the parent gate");
            // The instruction text is cut between the first "press " and " in this order", then
            // split on ", "; for example, "press Red, Blue in this order" gives Red and then Blue.
            // Text without "press " makes the [1] index throw.
            var order = Text("Instruction").Split("press ")[1].Split(" in this order")[0].Split(", ");
            foreach (var name in order)
            {
                Click(name);
            }
        }

        /// <summary>Runs the loop until the task ends; returns what it threw, or null.</summary>
        public Exception Await(UniTask task, Action whileWaiting = null)
        {
            Exception error = null;
            var done = false;
            // Run catches every exception, so Forget has nothing to log, and the failure reaches
            // the caller through error; done is set on both paths.
            async UniTaskVoid Run()
            {
                try
                {
                    await task;
                }
                catch (Exception e)
                {
                    error = e;
                }
                done = true;
            }
            Run().Forget();
            // whileWaiting is called each time the condition is checked, so it can act between
            // frames while the task is pending.
            Until(() =>
            {
                whileWaiting?.Invoke();
                return done;
            }, "the task");
            return error;
        }

        public Exception Await<T>(UniTask<T> task, Action whileWaiting = null)
        {
            // Discard drops the result so that the non-generic Await can drive it.
            async UniTask Discard() => await task;
            return Await(Discard(), whileWaiting);
        }

        public void Dispose()
        {
            // Only the backend is stopped; both temp folders are left on disk.
            Backend.Dispose();
        }

        private static string TempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
