namespace PriviLia.Services;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using Xamarin.Forms;
using FastAuthSDK.Models;
using Prism.Navigation;

public interface ICloseApp
{
    void Exit();
}

/// <summary>
/// Both calls take the same authEntity and scope pair, so a token is deleted with the values it was
/// fetched with.
/// </summary>
public interface IFirebaseServiceId
{
    Task<string> GetTokenAsync(string authEntity, string scope);
    Task DeleteToken(string authEntity, string scope);
}

public interface ILocalize
{
    CultureInfo GetCurrentCultureInfo();
    void SetLocale(CultureInfo ci);
}

public interface ILoginService
{
    Task<string> SetApplicationPinAsync();
    Task OnApplicationPinSet(string pin);
    Task<bool> VerifyApplicationPinAsync(string pin);
    Task<bool> IsApplicationPinSetAsync();

    /// <summary>
    /// This is a single settable delegate, so assigning it replaces any earlier handler rather than
    /// adding another.
    /// </summary>
    Action<bool> OnLoggedStatusChanged { get; set; }
    bool LoginInProgress { get; }

    Task<LoginMethod> CurrentLoginAsync();

    Task<LoginMethod> LoginAsync();

    Task<NativeAuthenticationResult> NativeAuthenticationAsync();

    bool IsLoggedIn { get; }

    void Logout();

    string NativeAuthenticationTitle { get; set; }

    void OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult result);

    INavigationService NavigationService { get; set; }

    bool IsCustomPinEnabledAsync();

    bool IsLocked { get; }

    LoginMethod CurrentLoginMethod { get; }
}

public interface IMessage
{
    void LongAlert(string message);
    void ShortAlert(string message);
    void NativeAlertAsync(string message);
    void SuccessAlert(string message);
    void ChallengeAlert(string message);
    void CancelationAlert(string message);
}

public interface INotificationHandler
{
    void ClearNotifications();
}

public interface IOSService
{
    bool IsRooted();
}

/// <summary>
/// SignatureIgnored is a separate outcome from SignatureRejected and SignatureException.
/// </summary>
public enum SignResult
{
    SignatureAccepted,
    SignatureRejected,
    SignatureException,
    SignatureIgnored
}

public interface ISignerService
{
    /// <summary>
    /// This covers any signature under way, while IsPending checks one specific request.
    /// </summary>
    bool SignInProgress { get; }
    Task<SignResult> SignAsync(PendingFastAuth pending);
    void Dismiss();
    void OnSignatureComplete(PendingFastAuth pending, SignResult result);
    void OnSignatureException(PendingFastAuth pending, Exception exception);
    INavigationService NavigationService { get; set; }
    bool IsPending(PendingFastAuth pendingFastAuth);

    /// <summary>
    /// Accepts or denies the request with the device's key. The last three arguments are optional
    /// answer fields sent to the server as they are.
    /// </summary>
    Task AcceptAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate, IList<string> selectedOptions, IList<string> enteredValues, string comment);
    Task DenyAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate, IList<string> selectedOptions, IList<string> enteredValues, string comment);
}

/// <summary>
/// NotAvailable means no device check could run, which differs from a failed check.
/// </summary>
public enum NativeAuthenticationResult
{
    NotAvailable,
    Authenticated,
    NotAuthenticated
}

/// <summary>
/// Face recognition of the device. Callers check GetAvailability before calling Authenticate.
/// </summary>
public interface IFaceAuth
{
    void Authenticate(Action successAction, Action denyAction);
    bool GetAvailability();
}

/// <summary>
/// The device credential (lock screen PIN, pattern or password). GetAvailability is false without a
/// secure lock screen.
/// </summary>
public interface IPasswordAuth
{
    Task<bool> Authenticate();
    bool GetAvailability();
}

/// <summary>
/// Registration run by the app's bound service; getFCMTokenAsync gives the push token of a sender
/// id.
/// </summary>
public interface IIxranixService
{
    Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> getFCMTokenAsync);
    bool IsRegistrationInProgress { get; }
}
