/*
 * Drives the example from the console. It makes a data folder, sets the launch URL, registers the
 * scenes and loads the intro. It then loops: sleep about 16 ms, tick the engine with the elapsed
 * time, and print the screen whenever its description changes. A background thread queues each
 * typed line. The loop takes a line only after the screen has stayed the same for over a second,
 * and ends on a quit request or the quit command.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Plays Unity's part: registers the scenes, loads TellaRelIntro and ticks the player loop in
    /// real time. The console is the screen (active texts and buttons) and the touch (typed lines).
    /// A typed line waits until the screen has settled, so a script can be piped in.
    /// </summary>
    public static class Program
    {
        private const string Help = "commands: click <button>, online, offline, pause, resume, open <url>, quit";

        public static int Main(string[] args)
        {
            var url = "";
            // Stops one short of the end so a trailing --url without a value is ignored; if --url
            // appears twice, the last value wins.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--url")
                {
                    url = args[i + 1];
                }
            }

            var dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Security");
            Directory.CreateDirectory(dataPath);
            EngineHost.Reset(dataPath);
            // Set before the intro loads, since launch parameters are read from
            // Application.absoluteURL.
            Application.absoluteURL = url;
            Scenes.Register();
            SceneManager.LoadSceneAsync("TellaRelIntro");
            Console.WriteLine(Help);

            var lines = new BlockingCollection<string>();
            // A background thread, so a blocked ReadLine never keeps the process alive; at end of
            // input the thread ends and the lines already queued still run.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line.Trim());
                }
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            var lastScreen = "";
            var settledSince = 0.0;
            while (!EngineHost.QuitRequested)
            {
                Thread.Sleep(16);
                var now = clock.Elapsed.TotalSeconds;
                // The step is capped at 0.1 s, so a 0.5 s stall between ticks is passed on as 0.1;
                // lastTick starts at zero, so the first step is the time since start.
                EngineHost.Tick((float)Math.Min(0.1, now - lastTick));
                lastTick = now;

                var screen = DescribeScreen();
                if (screen != lastScreen)
                {
                    Console.WriteLine(screen);
                    lastScreen = screen;
                    settledSince = now;
                }

                // Running a command also resets the settled time, so two piped lines are at least
                // a second apart even when the screen does not change.
                if (now - settledSince > 1.0 && lines.TryTake(out var command))
                {
                    if (!Execute(command))
                    {
                        break;
                    }

                    settledSince = now;
                }
            }

            return 0;
        }

        private static double lastTick;

        /// <summary>
        /// Rebuilt every tick and compared as one string; texts whose text is empty are left out,
        /// so blank labels never count as a change.
        /// </summary>
        private static string DescribeScreen()
        {
            var texts = Object.FindObjectsOfType<Text>()
                .Where(text => !string.IsNullOrEmpty(text.text))
                .Select(text => $"  {text.gameObject.name}: {text.text}");
            var buttons = Object.FindObjectsOfType<Button>()
                .Select(button => $"  [{button.gameObject.name}]");
            var scenes = string.Join(", ", SceneManager.GetAllScenes().Select(scene => scene.name));
            return $"--- {scenes} ---\n" + string.Join("\n", texts.Concat(buttons));
        }

        private static bool Execute(string command)
        {
            Console.WriteLine("> " + command);
            // A blank line gives no parts, so the switch sees null and does nothing.
            var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var argument = parts.Length > 1 ? parts[1] : "";
            switch (parts.FirstOrDefault())
            {
                case "click":
                    // Names match ignoring case, and FindObjectsOfType returns only active
                    // objects, so a hidden button cannot be clicked.
                    var button = Object.FindObjectsOfType<Button>()
                        .FirstOrDefault(b => string.Equals(b.gameObject.name, argument, StringComparison.OrdinalIgnoreCase));
                    if (button == null)
                    {
                        Console.WriteLine("no active button " + argument);
                    }
                    else
                    {
                        button.onClick.Invoke();
                    }
                    break;
                case "online":
                    Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
                    break;
                case "offline":
                    Application.internetReachability = NetworkReachability.NotReachable;
                    break;
                case "pause":
                    EngineHost.Pause(true);
                    break;
                case "resume":
                    EngineHost.Pause(false);
                    break;
                case "open":
                    EngineHost.OpenDeepLink(argument);
                    break;
                case "quit":
                    return false;
                case null:
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }

            return true;
        }
    }
}
