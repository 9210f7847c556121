// Stand-in for the Android system around the app: the activity's life cycle, other screens that
// cover it (permission dialog, device-credential screen, browser), notifications, bound services,
// push messages and tokens, and the settings of the device (launcher options).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Firebase.Messaging;

namespace Android.StandIn
{
    public enum AppState
    {
        NotRunning,
        Resumed,
        Paused,
        Stopped,
        Ended,
    }

    /// <summary>A notification on the device's notification shade.</summary>
    public sealed class PostedNotification
    {
        public string Tag { get; internal set; }
        public int Id { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        internal Notification Source { get; set; }
    }

    public static class AndroidDevice
    {
        const string TitleExtra = "android.app.extra.TITLE";
        const string DescriptionExtra = "android.app.extra.DESCRIPTION";
        static readonly List<PostedNotification> notifications = new List<PostedNotification>();
        static readonly Dictionary<Type, (Service Service, IBinder Binder)> services = new Dictionary<Type, (Service, IBinder)>();
        static HashSet<string> granted;
        static Type mainActivityType;

        // Settings of the device (launcher options).
        public static bool SecureLockScreen { get; set; }
        public static string BuildTags { get; set; } = "release-keys";
        public static string PackageName { get; set; } = "com.mivenix.privilia";
        public static string AppAssemblyName { get; set; } = "PriviLia.Droid";

        public static Assembly AppAssembly => MainActivityType.Assembly;

        /// <summary>The launcher activity of the app: the class marked [Activity(MainLauncher = true)].</summary>
        public static Type MainActivityType => mainActivityType ??= Assembly.Load(AppAssemblyName).GetTypes()
            .FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
            ?? throw new InvalidOperationException("no [Activity(MainLauncher = true)] in " + AppAssemblyName);

        public static string AppLabel => MainActivityType.GetCustomAttribute<ActivityAttribute>().Label ?? PackageName;

        public static string AppVersion
        {
            get
            {
                var version = AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0";
                return version.Split('+')[0];
            }
        }

        public static Activity Activity { get; private set; }
        public static AppState State { get; private set; }

        /// <summary>What covers the app when another app is in front of it (the browser), else null.</summary>
        public static string Away { get; private set; }

        /// <summary>Set when the app's process ends (finished, killed or crashed).</summary>
        public static ManualResetEventSlim Ended { get; } = new ManualResetEventSlim();
        public static int ExitCode { get; private set; }

        internal static HashSet<string> Channels { get; } = new HashSet<string>();

        public static IReadOnlyList<PostedNotification> Notifications
        {
            get { lock (notifications) return notifications.ToArray(); }
        }

        static string DataFile(string name) => Path.Combine(DeviceScreen.DataFolder ?? ".", name);

        #region life cycle (run on the main loop)

        /// <summary>
        /// Opens the app with this intent: launches it, or hands a running app the new intent (single task);
        /// with NewTask | ClearTask the running activity is finished and a new one is created with the intent.
        /// </summary>
        public static void Start(Intent intent)
        {
            if (State == AppState.Ended) return;
            if (Activity != null && (intent.Flags & (ActivityFlags.NewTask | ActivityFlags.ClearTask)) == (ActivityFlags.NewTask | ActivityFlags.ClearTask))
            {
                ToBackground(true);
                Activity.DoDestroy();
                Activity = null;
                Away = null;
            }
            if (Activity == null)
            {
                Activity = (Activity)Activator.CreateInstance(MainActivityType);
                Activity.Intent = intent;
                State = AppState.Stopped;
                Activity.DoCreate(null);
                Activity.DoStart();
                Activity.DoResume();
                State = AppState.Resumed;
                return;
            }
            if (State == AppState.Resumed)
            {
                Activity.DoPause();
                State = AppState.Paused;
            }
            Restart();
            Activity.DoNewIntent(intent);
            ToForeground();
        }

        public static Intent LauncherIntent() => new Intent(Intent.ActionMain) { ComponentType = MainActivityType };

        /// <summary>The user leaves the app (home or back key): it goes to the background.</summary>
        public static void MoveToBackground() => MainLoop.Post(() => ToBackground(true));

        /// <summary>The user switches back to the app.</summary>
        public static void ToForeground()
        {
            if (Activity == null || State == AppState.Ended) return;
            Restart();
            if (State != AppState.Resumed)
            {
                Activity.DoResume();
                State = AppState.Resumed;
            }
            Away = null;
        }

        static void Restart()
        {
            if (State != AppState.Stopped) return;
            Activity.DoRestart();
            Activity.DoStart();
            State = AppState.Paused;
        }

        static void ToBackground(bool stop)
        {
            if (State == AppState.Resumed)
            {
                Activity.DoPause();
                State = AppState.Paused;
            }
            if (stop && State == AppState.Paused)
            {
                Activity.DoStop();
                State = AppState.Stopped;
            }
        }

        /// <summary>The activity finishes: paused, stopped and destroyed, and the app ends.</summary>
        public static void Finish()
        {
            MainLoop.Post(() =>
            {
                if (State == AppState.Ended || Activity == null) return;
                ToBackground(true);
                Activity.DoDestroy();
                End(0);
            });
        }

        internal static void Crash(Exception e)
        {
            Console.Error.WriteLine("app crashed: " + e);
            DeviceScreen.Show("app crashed: " + e.GetType().Name + ": " + e.Message);
            End(1);
        }

        static void End(int code)
        {
            if (State == AppState.Ended) return;
            ExitCode = code;
            State = AppState.Ended;
            Ended.Set();
            // The process is gone: the app's thread that ended it runs no further.
            if (MainLoop.IsMainThread) Thread.Sleep(Timeout.Infinite);
        }

        #endregion

        #region other screens

        /// <summary>Starts an activity for the caller: the app itself, the device-credential screen, or the browser.</summary>
        public static void StartActivity(Intent intent, Activity caller, int requestCode) => MainLoop.Post(() =>
        {
            if (intent.Action == KeyguardManager.ActionConfirmDeviceCredential && caller != null)
            {
                ConfirmDeviceCredential(caller, requestCode, intent);
            }
            else if (intent.ComponentType != null && typeof(Activity).IsAssignableFrom(intent.ComponentType))
            {
                Start(intent);
            }
            else if (intent.Action == Intent.ActionView && intent.Data != null)
            {
                OpenUri(intent.DataString);
            }
        });

        /// <summary>Opens an address: the app when one of its intent filters takes it (a deep link), else the browser.</summary>
        public static void OpenUri(string uri)
        {
            var parsed = new Uri(uri);
            bool forApp = MainActivityType.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
                f.Actions.Contains(Intent.ActionView) && string.Equals(f.DataScheme, parsed.Scheme, StringComparison.OrdinalIgnoreCase)
                && (f.DataHost == null || string.Equals(f.DataHost, parsed.Host, StringComparison.OrdinalIgnoreCase))
                && (f.DataPathPrefix == null || parsed.AbsolutePath.StartsWith(f.DataPathPrefix, StringComparison.Ordinal)));
            if (forApp)
            {
                Start(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)) { ComponentType = MainActivityType });
                return;
            }
            DeviceScreen.Show("browser opened " + uri);
            ToBackground(true);
            Away = "browser: " + uri;
        }

        static async void ConfirmDeviceCredential(Activity activity, int requestCode, Intent intent)
        {
            ToBackground(true);
            Away = "device credential screen";
            var answer = await DeviceScreen.ShowPromptAsync(
                intent.GetStringExtra(TitleExtra) ?? "Confirm your screen lock",
                intent.GetStringExtra(DescriptionExtra) ?? "Enter your device PIN",
                "Confirm", "Cancel");
            if (Activity != activity || State == AppState.Ended) return;
            Restart();
            activity.DoActivityResult(requestCode, answer == "Confirm" ? Result.Ok : Result.Canceled, null);
            ToForeground();
        }

        #endregion

        #region permissions

        public static bool IsGranted(string permission)
        {
            lock (services)
            {
                granted ??= new HashSet<string>(File.Exists(DataFile("permissions.txt")) ? File.ReadAllLines(DataFile("permissions.txt")) : new string[0]);
                return granted.Contains(permission);
            }
        }

        static void Grant(string permission)
        {
            lock (services)
            {
                granted.Add(permission);
                File.WriteAllLines(DataFile("permissions.txt"), granted);
            }
        }

        /// <summary>The permission dialog covers the activity and asks for each permission not yet granted.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            MainLoop.Post(() => AskPermissions(activity, permissions, requestCode));

        static async void AskPermissions(Activity activity, string[] permissions, int requestCode)
        {
            bool covered = permissions.Any(p => !IsGranted(p)) && State == AppState.Resumed;
            if (covered) ToBackground(false);
            var results = new Permission[permissions.Length];
            for (int i = 0; i < permissions.Length; i++)
            {
                if (!IsGranted(permissions[i]))
                {
                    var what = permissions[i] switch
                    {
                        Manifest.Permission.Camera => "take pictures and record video",
                        Manifest.Permission.PostNotifications => "send you notifications",
                        _ => "use " + permissions[i],
                    };
                    if (await DeviceScreen.ShowPromptAsync("Allow " + AppLabel + " to " + what + "?", null, "Allow", "Don't allow") == "Allow")
                    {
                        Grant(permissions[i]);
                    }
                }
                results[i] = IsGranted(permissions[i]) ? Permission.Granted : Permission.Denied;
            }
            if (Activity != activity || State == AppState.Ended) return;
            activity.OnRequestPermissionsResult(requestCode, permissions, results);
            if (covered) ToForeground();
        }

        #endregion

        #region notifications

        /// <summary>Posts a notification; like Android 13 and later, drops it without the permission or its channel.</summary>
        public static void Notify(string tag, int id, Notification notification)
        {
            if (!IsGranted(Manifest.Permission.PostNotifications)) return;
            lock (notifications)
            {
                lock (Channels)
                {
                    if (!Channels.Contains(notification.ChannelId ?? "")) return;
                }
                notifications.RemoveAll(n => n.Tag == tag && n.Id == id);
                notifications.Add(new PostedNotification { Tag = tag, Id = id, Title = notification.Title, Text = notification.Text, Source = notification });
            }
        }

        /// <summary>Cancels one notification, or all when id is null.</summary>
        public static void CancelNotification(string tag, int? id)
        {
            lock (notifications) notifications.RemoveAll(n => id == null || (n.Tag == tag && n.Id == id));
        }

        /// <summary>The user opens a notification: its intent starts the activity (run on the main loop).</summary>
        public static void OpenNotification(PostedNotification notification)
        {
            if (notification.Source.AutoCancel) CancelNotification(notification.Tag, notification.Id);
            Start(notification.Source.ContentIntent?.Intent ?? LauncherIntent());
        }

        #endregion

        #region services and push

        /// <summary>Creates the service if needed and delivers its binder to the connection on the main loop.</summary>
        public static bool BindService(Intent intent, IServiceConnection connection)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Service).IsAssignableFrom(type)) return false;
            MainLoop.Post(() =>
            {
                if (!services.TryGetValue(type, out var bound))
                {
                    var service = (Service)Activator.CreateInstance(type, true);
                    bound = (service, service.OnBind(intent));
                    services[type] = bound;
                }
                connection.OnServiceConnected(new ComponentName(PackageName, type.FullName), bound.Binder);
            });
            return true;
        }

        /// <summary>A push message arrives: the app's messaging service gets it on a worker thread, as from FCM.</summary>
        public static bool Push(IDictionary<string, string> data)
        {
            var type = AppAssembly.GetTypes().FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return false;
            Task.Run(() =>
            {
                try
                {
                    var service = (FirebaseMessagingService)Activator.CreateInstance(type, true);
                    service.OnMessageReceived(new RemoteMessage(data));
                }
                catch (Exception e)
                {
                    Crash(e);
                }
            });
            return true;
        }

        /// <summary>The push token of this device for a sender id, made once and kept in the data folder.</summary>
        public static string GetPushToken(string sender)
        {
            lock (notifications)
            {
                var tokens = ReadTokens();
                if (!tokens.TryGetValue(sender, out var token))
                {
                    token = "fcm-" + sender + "-" + Guid.NewGuid().ToString("N").Substring(0, 16);
                    tokens[sender] = token;
                    File.WriteAllLines(DataFile("push-tokens.txt"), tokens.Select(t => t.Key + "=" + t.Value));
                }
                return token;
            }
        }

        public static void DeletePushToken(string sender)
        {
            lock (notifications)
            {
                var tokens = ReadTokens();
                tokens.Remove(sender);
                File.WriteAllLines(DataFile("push-tokens.txt"), tokens.Select(t => t.Key + "=" + t.Value));
            }
        }

        static Dictionary<string, string> ReadTokens() => !File.Exists(DataFile("push-tokens.txt"))
            ? new Dictionary<string, string>()
            : File.ReadAllLines(DataFile("push-tokens.txt")).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

        #endregion
    }
}
