/*
 * Shows pending FastAuth notification challenges one at a time and lets the user accept or deny
 * each. OnNavigatedTo takes the list from the "challenges" parameter, resets the cursor and shows
 * the first item. Accept and Reject pass the matching Core call and the current challenge to Sign.
 * Sign runs the call, advances Index, and then either shows the next challenge or goes back after
 * the last. An error leaves Index where it was and shows an alert, so the same challenge stays on
 * screen.
 */
using System;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;

using System.Collections.Generic;
using FastAuthSDK;
using System.Threading.Tasks;
using FastAuthSDK.Models;

using Xamarin.Forms;
using PriviLia.Helpers;
using FastAuthSDK.Exceptions;
using PriviLia.Models;
using System.Security;


namespace PriviLia.ViewModels
{
    public class GeneralNotificationsPageViewModel : ChildViewModelBase, INavigationAware
    {
        #region Private Declarations

        /// <summary>
        /// Challenges and Index form the cursor: Index is the position of the challenge on screen,
        /// and only Sign moves it forward.
        /// </summary>
        private IList<NotificationChallenge> Challenges;
        private int Index;
        /// <summary>
        /// Reset to false on each navigation here and handed to the Core call as its second
        /// argument.
        /// </summary>
        private bool AllowAnyHTTPSCertificate;
        #endregion

        #region Public Properties

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get => title;
            set
            {
                if (string.Equals(title, value, StringComparison.Ordinal))
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        private string title;

        public string Body
        {
            get => body;
            set
            {
                if (string.Equals(body, value, StringComparison.Ordinal))
                    return;
                body = value;
                OnPropertyChanged(nameof(Body));
            }
        }
        private string body;

        public string ButtonSignLabel
        {
            get => buttonSignLabel;
            set
            {
                if (string.Equals(buttonSignLabel, value, StringComparison.Ordinal))
                    return;
                buttonSignLabel = value;
                OnPropertyChanged(nameof(ButtonSignLabel));
            }
        }
        /// <summary>
        /// Button captions start as the localized accept and revoke texts; nothing in this class
        /// changes them.
        /// </summary>
        private string buttonSignLabel = AppResources.ACCEPT_BUTTON;

        public string ButtonRejectLabel
        {
            get => buttonRejectLabel;
            set
            {
                if (string.Equals(buttonRejectLabel, value, StringComparison.Ordinal))
                    return;
                buttonRejectLabel = value;
                OnPropertyChanged(nameof(ButtonRejectLabel));
            }
        }
        private string buttonRejectLabel = AppResources.REVOKE_BUTTON;

        public bool IsLoading
        {
            get => isLoading;
            set
            {
                if (isLoading == value)
                    return;
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
        /// <summary>
        /// True for the duration of a Core call; Sign clears it in its finally block on success or
        /// failure.
        /// </summary>
        private bool isLoading;

        public DelegateCommand AcceptCommand
        {
            get => acceptCommand;
            set
            {
                if (object.Equals(acceptCommand, value))
                    return;
                acceptCommand = value;
                OnPropertyChanged(nameof(AcceptCommand));
            }
        }
        private DelegateCommand acceptCommand;

        public DelegateCommand RejectCommand
        {
            get => rejectCommand;
            set
            {
                if (object.Equals(rejectCommand, value))
                    return;
                rejectCommand = value;
                OnPropertyChanged(nameof(RejectCommand));
            }
        }
        private DelegateCommand rejectCommand;

        #endregion

        #region Initialization

        public GeneralNotificationsPageViewModel(INavigationService navigationService,
                                  IPageDialogService dialogService, 
                                  ICloseApp closeApp, 
                                  IFirebaseServiceId firebaseService,
                                  INotificationHandler notificationHandler,
                                  IMessage messageService)
                                  : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
        {
            AcceptCommand = new DelegateCommand(Accept);
            RejectCommand = new DelegateCommand(Reject);
        }

        /// <summary>
        /// Runs on the UI thread, so Sign sets IsLoading, which disables both buttons, before the
        /// tap returns.
        /// </summary>
        private void Accept()
        {
            AcceptAsync();
        }

		private void Reject()
        {
            // Like Accept, starts the async work without awaiting it.
            RejectAsync();
        }

        async private Task AcceptAsync()
        {
            // Reads the challenge at Index when the command runs, so it acts on the one currently
            // displayed.
            await Sign(Core.AcceptFastAuthNotificationChallengeAsync, Challenges[Index]);
        }

        async private Task RejectAsync()
        {
            await Sign(Core.DenyFastAuthNotificationChallengeAsync, Challenges[Index]);
        }

        private void ShowNotification(NotificationChallenge challenge)
        {
            Title = challenge.Data.Title;
            Body = challenge.Data.Body;
        }

        async private Task Sign(Func<NotificationChallenge, bool?, IList<string>, IList<string>, string, Task> action, NotificationChallenge challenge)
        {
            try
            {
                // Worked example with three challenges: from Index 0, a successful accept makes
                // Index 1 and shows the second. After the third, Index is 3, not below Count 3, so
                // the page goes back. CallAction either returns true or throws, so reaching the
                // check means success, and any exception skips Index++ and keeps the same
                // challenge.
                IsLoading = true;
                var succeeded = await CallAction(action, challenge);
                Index++;
                if (!succeeded || Index >= Challenges.Count )
                {
                    await _navigationService.GoBackAsync();
                }
                else
                    ShowNotification(Challenges[Index]);
            }
            catch (IxranixException ex)
            {
                // The two specific exception types are caught before the general one; the first
                // shows the exception's own message, and any other failure is reported as a server
                // connection error. Each alert is posted to the main thread and not awaited.
                Device.BeginInvokeOnMainThread(() => { _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, ex.Message, AppResources.MSG_OK); });
            }
            catch (InvalidCertificateException)
            {
                Device.BeginInvokeOnMainThread(() => { _dialogService.DisplayAlertAsync(AppResources.CONNECTION_NOT_SECURE_DIALOG_TITLE, AppResources.CONNECTION_NOT_SECURE_TRANSACTION_NOT_COMPLETED_DIALOG_BODY, AppResources.MSG_OK); });
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(() => { _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_SERVER_CONNECTION_FAILURE, AppResources.MSG_OK); });
            }
            finally
            {
                IsLoading = false;
            }
        }

        async private Task<bool> CallAction(Func<NotificationChallenge, bool?, IList<string>, IList<string>, string, Task> action, NotificationChallenge challenge)
        {
            try
            {
                // Passes the challenge and the certificate flag, with null for the three remaining
                // arguments; it returns true on completion, and the rethrow hands
                // InvalidCertificateException unchanged to the matching catch in Sign.
                await action(challenge, AllowAnyHTTPSCertificate, null, null, null);
                return true;
            }
            catch (InvalidCertificateException)
            {
                throw;
            }
        }

        #endregion
        #region Navigation

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            // Resets the session before reading the list. A null, non-list or empty "challenges"
            // value sends the page back at once (not awaited) and leaves the other state
            // untouched.
            Utilities.ResetSession();
            Challenges = parameters["challenges"] as IList<NotificationChallenge>;
            if (Challenges == null || Challenges.Count == 0)
            {
                _navigationService.GoBackAsync();
                return;
            }
            // Resets the cursor, certificate flag and loading state, so a reused instance starts
            // fresh at the first challenge.
            Index = 0;
            AllowAnyHTTPSCertificate = false;
            IsLoading = false;
            ShowNotification(Challenges[Index]);
        }

        /// <summary>
        /// Replaces the base's empty virtual with another empty body, so nothing happens when
        /// leaving the page.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        #endregion

    }

}
