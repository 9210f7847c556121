// Stand-in for Xamarin.Essentials' Android build (the served build lacks Platform.Init(Activity, Bundle)
// and throws for Clipboard, Vibration, Preferences and SecureStorage): these features of the stand-in
// device, with preferences and secure storage kept as files in its data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.StandIn;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing here, whereas Xamarin.Essentials' Platform.Init keeps the activity that its
        /// other features use.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public static class AppInfo
    {
        public static string PackageName => AndroidDevice.PackageName;

        public static string VersionString => AndroidDevice.AppVersion;
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text)
        {
            DeviceScreen.Clipboard = text;
            return Task.CompletedTask;
        }
    }

    public static class Vibration
    {
        public static void Vibrate(TimeSpan duration) => DeviceScreen.Show($"vibration {duration.TotalSeconds:0.0#} s");
    }

    /// <summary>A string map kept as a JSON file in the device's data folder.</summary>
    sealed class DeviceFile
    {
        readonly string name;

        public DeviceFile(string name)
        {
            this.name = name;
        }

        string FilePath => Path.Combine(DeviceScreen.DataFolder ?? ".", name);

        public string Get(string key)
        {
            lock (this) return Read().TryGetValue(key, out var value) ? value : null;
        }

        public void Set(string key, string value)
        {
            lock (this)
            {
                var values = Read();
                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        public void Clear()
        {
            lock (this) File.Delete(FilePath);
        }

        Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();
    }

    public static class Preferences
    {
        static readonly DeviceFile file = new DeviceFile("preferences.json");

        public static int Get(string key, int defaultValue) => file.Get(key) is string v ? int.Parse(v) : defaultValue;

        public static void Set(string key, int value) => file.Set(key, value.ToString());

        public static void Clear() => file.Clear();
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values go to disk as plain JSON text in this stub; Xamarin.Essentials' SecureStorage
        /// encrypts them with a key from the Android KeyStore.
        /// </summary>
        static readonly DeviceFile file = new DeviceFile("secure-storage.json");

        public static Task<string> GetAsync(string key) => Task.FromResult(file.Get(key));

        public static Task SetAsync(string key, string value)
        {
            file.Set(key, value);
            return Task.CompletedTask;
        }
    }
}
