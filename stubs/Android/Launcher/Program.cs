// Stand-in for the Android device's launcher and touch screen: starts the app's launcher activity,
// takes a user's actions as commands on standard input (one a line) and prints the screen as text
// after each, once the app has settled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Content;
using Android.StandIn;

namespace Android.Launcher
{
    static class Program
    {
        const string Usage = "usage: PriviLia.Launcher [--data DIR] [--secure-lock-screen] [--build-tags TAGS] [--app ASSEMBLY]";
        static readonly object output = new object();

        static int Main(string[] args)
        {
            string data = ".data";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data" when i + 1 < args.Length:
                        data = args[++i];
                        break;
                    case "--secure-lock-screen":
                        AndroidDevice.SecureLockScreen = true;
                        break;
                    case "--build-tags" when i + 1 < args.Length:
                        AndroidDevice.BuildTags = args[++i];
                        break;
                    case "--app" when i + 1 < args.Length:
                        AndroidDevice.AppAssemblyName = args[++i];
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            Directory.CreateDirectory(data);
            DeviceScreen.DataFolder = Path.GetFullPath(data);
            Console.OutputEncoding = new UTF8Encoding(false);
            MainLoop.Start();
            new Thread(WatchEnd) { IsBackground = true }.Start();
            lock (output) PrintScreen(null);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit")
                {
                    if (Console.IsInputRedirected) Console.WriteLine("> quit");
                    break;
                }
                lock (output)
                {
                    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                    MainLoop.NewEpoch();
                    var error = Run(line);
                    // Unlike a real device, which shows the screen at every moment, this launcher
                    // prints it only after the app has settled or the 10-second cap in Settle runs
                    // out.
                    Settle();
                    PrintScreen(error);
                }
                // The app has ended: the watcher prints the end and exits.
                if (AndroidDevice.Ended.IsSet) Thread.Sleep(Timeout.Infinite);
            }
            Quit();
            return 0;
        }

        /// <summary>Carries out one command; returns what went wrong, or null.</summary>
        static string Run(string line)
        {
            var verb = line.Split(' ')[0];
            var rest = line.Substring(verb.Length).Trim();
            string error = null;
            bool running = AndroidDevice.State != AppState.NotRunning;
            switch (verb)
            {
                case "start":
                    // With extras: the intent of an opened notification, which clears the task of a running app.
                    var intent = rest.Length == 0 ? AndroidDevice.LauncherIntent() : new Intent(null) { ComponentType = AndroidDevice.MainActivityType, Flags = ActivityFlags.NewTask | ActivityFlags.ClearTask };
                    foreach (var pair in Pairs(rest))
                    {
                        intent.PutExtra(pair.Key, pair.Value);
                    }
                    OnMain(() => AndroidDevice.Start(intent));
                    break;
                case "link" when rest.Length > 0:
                    OnMain(() => AndroidDevice.OpenUri(rest));
                    break;
                case "tap" when rest.Length > 0:
                    OnMain(() => error = Tap(rest));
                    break;
                case "type" when rest.Length > 0:
                    var id = rest.Split(' ')[0];
                    OnMain(() => error = Type(id, rest.Substring(id.Length).TrimStart()));
                    break;
                case "back":
                    OnMain(Back);
                    break;
                case "answer" when rest.Length > 0:
                    var prompt = DeviceScreen.Prompts.Reverse().FirstOrDefault(p => p.Buttons.Any(b => Same(b, rest)));
                    if (prompt == null) return "no prompt has the button " + rest;
                    DeviceScreen.Answer(prompt, prompt.Buttons.First(b => Same(b, rest)));
                    break;
                case "scan" when rest.Length > 0:
                    if (!File.Exists(rest)) return "no such image file: " + rest;
                    // A real camera sees a stream of frames, but here a command shows one image
                    // file once, and a file that StbImageSharp cannot decode is refused before the
                    // app sees anything.
                    var unreadable = Unreadable(rest);
                    if (unreadable != null) return unreadable;
                    bool seen = false;
                    OnMain(() => seen = AndroidDevice.State == AppState.Resumed && DeviceScreen.ShowToCamera(Path.GetFullPath(rest)));
                    if (!seen) return "no camera is on screen";
                    break;
                case "push":
                    if (!AndroidDevice.Push(Pairs(rest))) return "the app has no messaging service";
                    break;
                case "pause" when running:
                    AndroidDevice.MoveToBackground();
                    break;
                case "resume" when running:
                    OnMain(AndroidDevice.ToForeground);
                    break;
                case "wait" when double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds):
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    break;
                case "show":
                    break;
                default:
                    return running || verb != "pause" && verb != "resume" ? "unknown command or missing argument: " + line : "the app is not running";
            }
            return error;
        }

        /// <summary>Why the camera cannot make out this file (not readable, not an image), or null.</summary>
        static string Unreadable(string imageFile)
        {
            try
            {
                using (var stream = File.OpenRead(imageFile))
                {
                    StbImageSharp.ImageResult.FromStream(stream);
                }
                return null;
            }
            catch (Exception e)
            {
                return "cannot read image file " + imageFile + ": " + e.Message;
            }
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static Dictionary<string, string> Pairs(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");

        /// <summary>Touches what has this AutomationId or shows this text; with a prompt open only notifications can be opened.</summary>
        static string Tap(string what)
        {
            var targets = AndroidDevice.State == AppState.Resumed && DeviceScreen.Prompts.Count == 0 ? Screen.Targets() : new List<Target>();
            // A real touch lands on a position on the screen, but here the target is picked by
            // AutomationId first, then by any text it shows, and the first match in topmost-first
            // order wins.
            var target = targets.FirstOrDefault(t => t.Id == what) ?? targets.FirstOrDefault(t => t.Texts.Contains(what));
            if (target != null)
            {
                if (target.Tap == null) return what + " cannot be tapped";
                AndroidDevice.Activity.OnUserInteraction();
                target.Tap();
                return null;
            }
            var notification = AndroidDevice.Notifications.FirstOrDefault(n => n.Title == what || n.Id.ToString() == what);
            if (notification == null) return DeviceScreen.Prompts.Count > 0 ? "a prompt is open: answer it or go back" : "nothing to tap: " + what;
            AndroidDevice.OpenNotification(notification);
            return null;
        }

        static string Type(string id, string text)
        {
            if (AndroidDevice.State != AppState.Resumed || DeviceScreen.Prompts.Count > 0) return "no text field is in reach";
            var target = Screen.Targets().FirstOrDefault(t => t.Type != null && (t.Id == id || t.Texts.Contains(id)));
            if (target == null) return "no text field " + id;
            AndroidDevice.Activity.OnUserInteraction();
            target.Type(text);
            return null;
        }

        /// <summary>The back key: dismisses the newest prompt, else goes to the app (or back to it from another app).</summary>
        static void Back()
        {
            var prompt = DeviceScreen.Prompts.LastOrDefault();
            if (prompt != null)
            {
                DeviceScreen.Answer(prompt, null);
            }
            else if (AndroidDevice.State == AppState.Resumed)
            {
                AndroidDevice.Activity.OnUserInteraction();
                AndroidDevice.Activity.OnBackPressed();
            }
            else if (AndroidDevice.Away != null)
            {
                AndroidDevice.ToForeground();
            }
        }

        /// <summary>Runs the action on the main loop and waits for it, or for the app to end (an exception there is the app crashing).</summary>
        static bool OnMain(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                MainLoop.Post(() =>
                {
                    action();
                    done.Set();
                });
                return WaitHandle.WaitAny(new[] { done.WaitHandle, AndroidDevice.Ended.WaitHandle }) == 0;
            }
        }

        /// <summary>
        /// Waits until the app is idle: no work on the main loop or the thread pool for 150 ms, and no async
        /// operation the command started still running unless a prompt waits for the user (capped).
        /// </summary>
        static void Settle()
        {
            var clock = Stopwatch.StartNew();
            long quietSince = 0;
            long completed = ThreadPool.CompletedWorkItemCount;
            while (!AndroidDevice.Ended.IsSet && clock.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(10);
                long now = clock.ElapsedMilliseconds;
                if (!MainLoop.IsIdle || ThreadPool.CompletedWorkItemCount != completed)
                {
                    completed = ThreadPool.CompletedWorkItemCount;
                    quietSince = now;
                    continue;
                }
                bool appBusy = MainLoop.PendingOperations > 0 && DeviceScreen.Prompts.Count == 0 && now < 5000;
                if (now - quietSince < 150 || appBusy) continue;
                bool changed = false;
                if (!OnMain(() => changed = FormsScreen.Refresh())) return;
                if (!changed && MainLoop.IsIdle) return;
                quietSince = clock.ElapsedMilliseconds;
            }
        }

        static void PrintScreen(string error)
        {
            if (error != null) Console.WriteLine("! " + error);
            List<string> lines = null;
            if (AndroidDevice.Ended.IsSet || !OnMain(() => lines = Screen.Print())) return;
            foreach (var line in lines)
            {
                Console.WriteLine(line);
            }
            Console.WriteLine("--- ready ---");
            Console.Out.Flush();
        }

        /// <summary>The user closes the app: its activity is paused, stopped and destroyed.</summary>
        static void Quit()
        {
            if (AndroidDevice.State == AppState.NotRunning) Environment.Exit(0);
            AndroidDevice.Finish();
            if (!AndroidDevice.Ended.Wait(TimeSpan.FromSeconds(10))) Environment.Exit(1);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>When the app's process ends, the launcher prints what was last shown and exits with its code.</summary>
        static void WatchEnd()
        {
            AndroidDevice.Ended.Wait();
            lock (output)
            {
                foreach (var line in DeviceScreen.TakeShown())
                {
                    Console.WriteLine(line);
                }
                Console.WriteLine("--- app ended ---");
                Console.Out.Flush();
                Environment.Exit(AndroidDevice.ExitCode);
            }
        }
    }
}
