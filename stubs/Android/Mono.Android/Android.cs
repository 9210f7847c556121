// Stand-in for Mono.Android (Android.App, Android.Content, Android.OS, ...): the Android APIs the
// Android head calls, each handing its work to the stand-in device (Android.StandIn.AndroidDevice).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>Resource ids are the generated constants as they are: nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        Locale(string language, string country)
        {
            Language = language;
            Country = country;
        }

        /// <summary>The device's locale: English (United States).</summary>
        public static Locale Default { get; } = new Locale("en", "US");

        public string Language { get; }
        public string Country { get; }

        public override string ToString() => Language + "_" + Country;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        /// <summary>
        /// The export name is dropped; Mono.Android's ExportAttribute keeps it in a Name property,
        /// which this stub lacks.
        /// </summary>
        public ExportAttribute(string name)
        {
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        O = 26,
        Tiramisu = 33,
        UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API level 34 here, while on Android this is the level of the device the app
            /// runs on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }

        public static string Tags => AndroidDevice.BuildTags;
    }

    public class Bundle : Java.Lang.Object
    {
        sealed class Value : Java.Lang.Object
        {
            internal string Text;

            public override string ToString() => Text;
        }

        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ICollection<string> KeySet() => values.Keys.ToList();

        public Java.Lang.Object Get(string key) => values.TryGetValue(key, out var v) ? new Value { Text = v } : null;

        /// <summary>
        /// GetString and PutString are internal here and reached only through the device and
        /// Intent; in Mono.Android they are public.
        /// </summary>
        internal string GetString(string key) => values.TryGetValue(key, out var v) ? v : null;

        internal void PutString(string key, string value) => values[key] = value;
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string text) => new Uri(text);

        public override string ToString() => text;
    }
}

namespace Android.Content
{
    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ClearTask = 0x8000,
    }

    public sealed class DialogClickEventArgs : EventArgs
    {
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className)
        {
            // ClassName holds the package and class joined by a slash, unlike Android, where
            // ClassName is only the class name given.
            ClassName = packageName + "/" + className;
        }

        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context context, Type type)
        {
            ComponentType = type;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public ActivityFlags Flags { get; set; }

        /// <summary>The activity or service class the intent names (null for an implicit intent).</summary>
        public Type ComponentType { get; set; }

        /// <summary>Null while nothing was put, as on Android.</summary>
        public Bundle Extras { get; private set; }

        public Intent PutExtra(string name, string value)
        {
            (Extras ??= new Bundle()).PutString(name, value);
            return this;
        }

        public string GetStringExtra(string name) => Extras?.GetString(name);

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string KeyguardService = "keyguard";

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            NotificationService => new Android.App.NotificationManager(),
            KeyguardService => new Android.App.KeyguardManager(),
            _ => null,
        };

        public bool BindService(Intent service, IServiceConnection connection, Bind flags) => AndroidDevice.BindService(service, connection);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum LaunchMode
    {
        SingleTask = 2,
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        Secure = 8192,
    }

    public sealed class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public sealed class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// The context and duration are ignored; the toast is recorded as a screen line instead of
        /// being shown for a short or long time.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => DeviceScreen.Show("toast: " + text);
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 1073741824,
        Immutable = 67108864,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
        public bool AutoVerify { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Intent Intent { get; internal set; }
        public Window Window { get; } = new Window();

        /// <summary>
        /// Empty here, while Android applies the theme resource to the activity.
        /// </summary>
        public void SetTheme(int resId)
        {
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnUserInteraction()
        {
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        /// <summary>On the root of the task: the task goes to the background, as Android 12 and later do.</summary>
        public virtual void OnBackPressed() => AndroidDevice.MoveToBackground();

        public void StartActivityForResult(Intent intent, int requestCode) => AndroidDevice.StartActivity(intent, this, requestCode);

        public void FinishAffinity() => AndroidDevice.Finish();

        // The device drives the life cycle through these.
        internal void DoCreate(Bundle b) => OnCreate(b);
        internal void DoStart() => OnStart();
        internal void DoRestart() => OnRestart();
        internal void DoResume() => OnResume();
        internal void DoPause() => OnPause();
        internal void DoStop() => OnStop();
        internal void DoDestroy() => OnDestroy();
        internal void DoNewIntent(Intent intent) => OnNewIntent(intent);
        internal void DoActivityResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
    }

    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The importance is dropped, unlike Android, which keeps it on the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    public sealed class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        internal Intent Intent { get; private set; }

        /// <summary>
        /// The context, request code and flags are dropped; Android uses the request code to tell
        /// pending intents apart and honours OneShot and Immutable.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent };
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (AndroidDevice.Channels) AndroidDevice.Channels.Add(channel.Id);
        }
    }

    public sealed class KeyguardManager : Java.Lang.Object
    {
        public const string ActionConfirmDeviceCredential = "android.app.action.CONFIRM_DEVICE_CREDENTIAL";

        public bool IsKeyguardSecure => AndroidDevice.SecureLockScreen;

        /// <summary>Null when the device has no secure lock screen, as on Android.</summary>
        public Intent CreateConfirmDeviceCredentialIntent(string title, string description)
        {
            if (!AndroidDevice.SecureLockScreen) return null;
            return new Intent(ActionConfirmDeviceCredential)
                .PutExtra("android.app.extra.TITLE", title)
                .PutExtra("android.app.extra.DESCRIPTION", description);
        }
    }
}

namespace Android.App
{
    public class AlertDialog : Java.Lang.Object
    {
        public sealed class Builder
        {
            string message;
            string button;
            EventHandler<DialogClickEventArgs> handler;

            public Builder(Context context)
            {
            }

            public Builder SetMessage(string message)
            {
                this.message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                button = text;
                this.handler = handler;
                return this;
            }

            /// <summary>Shows the dialog as a device prompt; the button's handler runs on the main loop when it is answered.</summary>
            public AlertDialog Show()
            {
                var dialog = new AlertDialog();
                DeviceScreen.ShowPromptAsync(null, message, button).ContinueWith(t =>
                {
                    if (t.Result == button) MainLoop.Post(() => handler?.Invoke(dialog, new DialogClickEventArgs()));
                });
                return dialog;
            }
        }
    }
}
