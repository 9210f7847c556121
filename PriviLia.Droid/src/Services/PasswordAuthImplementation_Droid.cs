/*
 * Confirms the user through the device's lock-screen credential. Authenticate fetches the current
 * MainActivity and keyguard manager, then returns false at once when no secure lock is set.
 * Otherwise it starts the system confirm-credential screen. It returns the task of a completion
 * source stored on the activity, which stays pending until something sets that source's result.
 */
using Android.App;
using Android.Content;
using PriviLia.Services;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PriviLia.Droid.Services
{
    public class PasswordAuthImplementation_Droid : IPasswordAuth
    {
        private const int REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS = 1;
        KeyguardManager _keyguardManager;
        MainActivity _activity;

        public Task<bool> Authenticate()
        {
            // A context that is not MainActivity leaves _activity null.
            _activity = Forms.Context as MainActivity;
            _keyguardManager = (KeyguardManager)Forms.Context.GetSystemService(Context.KeyguardService);
            if (GetAvailability())
            {
                return ShowAuthScreen();
            }
            else
            {
                return Task.FromResult(false);
            }
        }

        public bool GetAvailability()
        {
            if (_keyguardManager == null)
            {
                // Lets GetAvailability be called before Authenticate has fetched the keyguard
                // manager.
                _keyguardManager = (KeyguardManager)Forms.Context.GetSystemService(Context.KeyguardService);
            }
            return _keyguardManager.IsKeyguardSecure;
        }

        Task<bool> ShowAuthScreen()
        {

            // Android returns null here when no secure lock screen is set.
            Intent intent = _keyguardManager.CreateConfirmDeviceCredentialIntent("Enter your password", null);
            if (intent != null)
            {
                _activity.StartActivityForResult(intent, REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS);
            }
            // Each call replaces the activity's source, so an earlier pending task is no longer
            // reachable through it. When intent is null, no screen starts, yet a pending task is
            // still returned.
            _activity.UnlockWithPinTaskCompletionSource = new TaskCompletionSource<bool>();
            return _activity.UnlockWithPinTaskCompletionSource.Task;
        }
    }
}
