namespace PriviLia.Helpers;

using Xamarin.Essentials;

/// <summary>
/// The app's settings, kept in the device's preferences so they survive a restart.
/// </summary>
public static class Settings
{
    private const string ApplicationPINAttemptsLeftKey = "ApplicationPINAttemptsLeft";
    public const int MaxApplicationPINAttempts = 10;

    /// <summary>
    /// The version of the installed app, as the About page shows it.
    /// </summary>
    public static string APP_VERSION => AppInfo.VersionString;

    /// <summary>
    /// Number of PIN tries left before the app locks. A fresh install starts with ten.
    /// </summary>
    public static int ApplicationPINAttemptsLeft
    {
        get => Preferences.Get(ApplicationPINAttemptsLeftKey, MaxApplicationPINAttempts);
        set => Preferences.Set(ApplicationPINAttemptsLeftKey, value);
    }

    /// <summary>
    /// Wipes every stored setting, so each one reads its first-start value again.
    /// </summary>
    public static void Reset()
    {
        Preferences.Clear();
    }
}
