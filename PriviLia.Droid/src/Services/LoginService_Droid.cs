using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Prism.Navigation;
using PriviLia.Helpers;
using PriviLia.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviLia.Droid.Services
{
    /// <summary>
    /// Keeps the application PIN (salted SHA-256 in secure storage) and logs in through the PIN
    /// screen, which offers the device credential first where the device has a secure lock screen.
    /// The logged-in state is the one Utilities keeps.
    /// </summary>
    public class LoginService_Droid : ILoginService
    {
        private const string PIN_KEY = "APPLICATION_PIN";
        private const int REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS = 1;
        private TaskCompletionSource<string> _pinSetTaskCompletionSource;
        private TaskCompletionSource<LoginMethod> _loginTaskCompletionSource;

        public Action<bool> OnLoggedStatusChanged { get; set; }

        public INavigationService NavigationService { get; set; }

        public string NativeAuthenticationTitle { get; set; }

        public LoginMethod CurrentLoginMethod { get; private set; } = LoginMethod.None;

        public bool LoginInProgress => _loginTaskCompletionSource != null && !_loginTaskCompletionSource.Task.IsCompleted;

        public bool IsLoggedIn => Utilities.isLoggedIn();

        public bool IsLocked => Settings.ApplicationPINAttemptsLeft <= 0;

        /// <summary>
        /// Opens the PIN screen to set a new PIN (InitialSetup while none is set) and returns it,
        /// or null when the screen is left without one. A call while the screen is open waits for it.
        /// </summary>
        public async Task<string> SetApplicationPinAsync()
        {
            if (_pinSetTaskCompletionSource == null || _pinSetTaskCompletionSource.Task.IsCompleted)
            {
                _pinSetTaskCompletionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var parameters = new NavigationParameters { { "purpose", await IsApplicationPinSetAsync() ? "Setup" : "InitialSetup" } };
                var result = await NavigationService.NavigateAsync("PINCodePage", parameters, true, false);
                if (!result.Success)
                    _pinSetTaskCompletionSource.TrySetResult(null);
            }
            return await _pinSetTaskCompletionSource.Task;
        }

        /// <summary>
        /// Stores a new PIN (setting one logs in with it); null means the screen was left.
        /// </summary>
        public async Task OnApplicationPinSet(string pin)
        {
            if (pin != null)
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                await SecureStorage.SetAsync(PIN_KEY, Convert.ToBase64String(salt) + ":" + Hash(salt, pin));
                CurrentLoginMethod = LoginMethod.ApplicationPin;
            }
            _pinSetTaskCompletionSource?.TrySetResult(pin);
        }

        public async Task<bool> VerifyApplicationPinAsync(string pin)
        {
            var stored = (await SecureStorage.GetAsync(PIN_KEY))?.Split(':');
            return stored?.Length == 2 && pin != null && stored[1] == Hash(Convert.FromBase64String(stored[0]), pin);
        }

        public async Task<bool> IsApplicationPinSetAsync()
        {
            return !string.IsNullOrEmpty(await SecureStorage.GetAsync(PIN_KEY));
        }

        public bool IsCustomPinEnabledAsync()
        {
            return Task.Run(IsApplicationPinSetAsync).GetAwaiter().GetResult();
        }

        public Task<LoginMethod> CurrentLoginAsync()
        {
            return Task.FromResult(CurrentLoginMethod);
        }

        /// <summary>
        /// Returns at once while logged in with a live session; otherwise opens the PIN screen
        /// (purpose Auth, with the native fallback when available) and completes when it reports a
        /// result: the login method, or None when locked or not authenticated.
        /// </summary>
        public async Task<LoginMethod> LoginAsync()
        {
            if (IsLoggedIn && !Utilities.IsSessionExpired())
                return CurrentLoginMethod;

            if (!LoginInProgress)
            {
                if (IsLoggedIn)
                    Logout();
                _loginTaskCompletionSource = new TaskCompletionSource<LoginMethod>(TaskCreationOptions.RunContinuationsAsynchronously);
                var parameters = new NavigationParameters
                {
                    { "purpose", "Auth" },
                    { "Fallback", !IsLocked && IsNativeAuthenticationAvailable() }
                };
                var result = await NavigationService.NavigateAsync("PINCodePage", parameters, true, false);
                if (!result.Success)
                    _loginTaskCompletionSource.TrySetResult(LoginMethod.None);
            }
            return await _loginTaskCompletionSource.Task;
        }

        public void OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult result)
        {
            var method = result == CustomPinAuthenticationResult.AuthenticatedWithApplicationPIN ? LoginMethod.ApplicationPin
                : result == CustomPinAuthenticationResult.AuthenticatedWithNative ? LoginMethod.Native
                : LoginMethod.None;
            if (method != LoginMethod.None)
            {
                CurrentLoginMethod = method;
                Utilities.setLoggedIn(true);
                OnLoggedStatusChanged?.Invoke(true);
            }
            _loginTaskCompletionSource?.TrySetResult(method);
        }

        public void Logout()
        {
            CurrentLoginMethod = LoginMethod.None;
            Utilities.setLoggedIn(false);
            OnLoggedStatusChanged?.Invoke(false);
        }

        /// <summary>
        /// Face recognition first, then the device credential; NotAvailable when the device has
        /// neither.
        /// </summary>
        public async Task<NativeAuthenticationResult> NativeAuthenticationAsync()
        {
            var faceAuth = DependencyService.Get<IFaceAuth>();
            var passwordAuth = DependencyService.Get<IPasswordAuth>();
            bool authenticated;
            if (faceAuth.GetAvailability())
            {
                var faceResult = new TaskCompletionSource<bool>();
                faceAuth.Authenticate(() => faceResult.TrySetResult(true), () => faceResult.TrySetResult(false));
                authenticated = await faceResult.Task;
            }
            else if (passwordAuth.GetAvailability())
                authenticated = await passwordAuth.Authenticate();
            else
                return NativeAuthenticationResult.NotAvailable;

            return authenticated ? NativeAuthenticationResult.Authenticated : NativeAuthenticationResult.NotAuthenticated;
        }

        /// <summary>
        /// Called from MainActivity.OnActivityResult: ends the device credential check that
        /// PasswordAuthImplementation_Droid started.
        /// </summary>
        public Task OnNativeAuthenticationAsync(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS)
                (Forms.Context as MainActivity)?.UnlockWithPinTaskCompletionSource?.TrySetResult(resultCode == Result.Ok);
            return Task.CompletedTask;
        }

        private static bool IsNativeAuthenticationAvailable()
        {
            return DependencyService.Get<IFaceAuth>().GetAvailability() || DependencyService.Get<IPasswordAuth>().GetAvailability();
        }

        private static string Hash(byte[] salt, string pin)
        {
            return Convert.ToBase64String(SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(pin)).ToArray()));
        }
    }
}
