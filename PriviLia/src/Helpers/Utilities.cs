namespace PriviLia.Helpers;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;
using Xamarin.Forms;

/// <summary>
/// Login state, the inactivity session and the FastAuth work shared by the view models.
/// </summary>
public static class Utilities
{
    #region Login

    private static bool loggedIn;
    private static Task loginTask;

    public static bool isLoggedIn()
    {
        return loggedIn;
    }

    /// <summary>
    /// Logging in, by any means, starts the session.
    /// </summary>
    public static void setLoggedIn(bool value)
    {
        loggedIn = value;
        if (value)
        {
            StartSession();
        }
    }

    /// <summary>
    /// True while a login started by Login is waiting for the user.
    /// </summary>
    public static bool isInLogging()
    {
        return loginTask != null && !loginTask.IsCompleted;
    }

    /// <summary>
    /// Asks the login service for a login. A call made while a login is under way waits for that
    /// one instead of starting a second. When the app is locked the user is told so and the app
    /// closes.
    /// </summary>
    public static async Task Login(INavigationService navigationService, ICloseApp closeApp, IPageDialogService dialogService, IMessage messageService)
    {
        if (!isInLogging())
        {
            loginTask = LoginAsync(navigationService, closeApp, dialogService);
        }
        await loginTask;
    }

    private static async Task LoginAsync(INavigationService navigationService, ICloseApp closeApp, IPageDialogService dialogService)
    {
        ILoginService loginService = DependencyService.Get<ILoginService>();
        loginService.NavigationService = navigationService;
        await loginService.LoginAsync();

        if (loginService.IsLocked)
        {
            await dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS, AppResources.MSG_OK);
            closeApp.Exit();
            return;
        }

        setLoggedIn(loginService.IsLoggedIn);
    }

    #endregion

    #region Session

    /// <summary>
    /// A session expires after this long without any user action.
    /// </summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(2);

    private static DateTime lastUserAction = DateTime.Now;
    private static bool sessionExpired;
    private static bool sessionCheckRunning;

    /// <summary>
    /// Restarts the inactivity clock. Called on every user action.
    /// </summary>
    public static void ResetSession()
    {
        lastUserAction = DateTime.Now;
    }

    public static bool IsSessionExpired()
    {
        return sessionExpired;
    }

    /// <summary>
    /// Starts the session of a user who has just logged in.
    /// </summary>
    public static void StartSessionCheck(ICloseApp closeApp, INavigationService navigationService)
    {
        setLoggedIn(true);
    }

    /// <summary>
    /// A fresh session; a timer then ends it once no user action has come for SessionTimeout.
    /// </summary>
    private static void StartSession()
    {
        sessionExpired = false;
        ResetSession();
        if (sessionCheckRunning)
        {
            return;
        }

        sessionCheckRunning = true;
        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            ExpireSessionIfIdle();
            return sessionCheckRunning;
        });
    }

    /// <summary>
    /// Called when the app returns to the foreground: a live session goes on with a fresh clock,
    /// an expired one asks for the PIN again.
    /// </summary>
    public static void ResetSessionIfNotExpired(INavigationService navigationService)
    {
        if (sessionExpired)
        {
            MessagingCenter.Send(Application.Current.MainPage, "RequireLogin");
        }
        else if (!ExpireSessionIfIdle())
        {
            ResetSession();
        }
    }

    /// <summary>
    /// Ends a session that has been idle for SessionTimeout: the user is logged out and
    /// "RequireLogin" asks for the PIN again, which only a page in the foreground does. Returns
    /// true when it ended the session.
    /// </summary>
    private static bool ExpireSessionIfIdle()
    {
        if (sessionExpired || !sessionCheckRunning || DateTime.Now - lastUserAction < SessionTimeout)
        {
            return false;
        }

        sessionExpired = true;
        sessionCheckRunning = false;
        setLoggedIn(false);
        DependencyService.Get<ILoginService>().Logout();
        MessagingCenter.Send(Application.Current.MainPage, "RequireLogin");
        return true;
    }

    #endregion

    #region FastAuth

    /// <summary>
    /// Fetches the pending requests of every FastAuth license and hands each one that is not
    /// already being signed to the signer service, then tells the user the outcome.
    /// </summary>
    public static async Task SignPendingFastAuthAsync(INavigationService navigationService, IMessage messageService, IPageDialogService dialogService)
    {
        ISignerService signer = DependencyService.Get<ISignerService>();
        signer.NavigationService = navigationService;

        foreach (FastAuthLicense license in await CrossFastAuthSDK.Current.Storage.GetFastAuthLicensesAsync())
        {
            IList<PendingFastAuth> pendings;
            try
            {
                pendings = await Core.GetPendingFastAuthsAsync(license);
            }
            catch (InvalidCertificateException)
            {
                messageService.LongAlert(AppResources.CONNECTION_NOT_SECURE_TOAST_MESSAGE);
                continue;
            }
            catch (Exception)
            {
                messageService.ShortAlert(AppResources.ERROR_FAIL_TO_RETRIEVE_NOTIFICATIONS);
                continue;
            }

            foreach (PendingFastAuth pending in pendings)
            {
                if (signer.SignInProgress || signer.IsPending(pending))
                {
                    continue;
                }

                SignResult result;
                try
                {
                    result = await signer.SignAsync(pending);
                }
                catch (Exception)
                {
                    result = SignResult.SignatureException;
                }

                bool isTransaction = "TRANSACTION".Equals(pending.Purpose);
                switch (result)
                {
                    case SignResult.SignatureAccepted:
                        messageService.SuccessAlert(isTransaction ? AppResources.TRANSACTION_ACCEPTED : AppResources.AUTHENTICATION_ALLOWED);
                        break;
                    case SignResult.SignatureRejected:
                        messageService.CancelationAlert(isTransaction ? AppResources.TRANSACTION_DENIED : AppResources.AUTHENTICATION_DENIED);
                        break;
                    case SignResult.SignatureException:
                        // A toast, as the signature screen may already show the error in a dialog.
                        messageService.LongAlert(AppResources.ERROR_SIGN_FAILED);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Brings the push token of every FastAuth license up to date at its server. Tokens are asked
    /// for with the license's sender id and the "FCM" scope, as everywhere else in the app.
    /// </summary>
    public static async Task<IList<UpdateFCMTokenResult>> UpdateFCMTokenAsync(IFirebaseServiceId firebaseService)
    {
        return await Core.UpdateFCMTokenAsync(senderId => firebaseService.GetTokenAsync(senderId, "FCM"));
    }

    /// <summary>
    /// One-time move of stored data into the SDK's storage. No earlier storage format exists, so
    /// there is nothing to move.
    /// </summary>
    public static Task MigrateToSDKAsync()
    {
        return Task.CompletedTask;
    }

    #endregion
}
