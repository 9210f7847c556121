/*
 * Lists the stored licenses on a page and lets the user delete one or reset its push token, each
 * after a confirmation dialog. When the page is navigated to, licenses are read from the SDK
 * storage into Tokens, which the page binds to. Deleting a FastAuth license first deletes its FCM
 * token if no other stored license shares the sender id, and the license is then removed from
 * storage and from the list. Reset deletes the FCM token, runs the token update and reports the
 * outcome. Both operations set IsLoading while they run and clear it in a finally block.
 */
using FastAuthSDK;
using FastAuthSDK.Models;
using License = FastAuthSDK.Models.License;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PriviLia.ViewModels {
    public class RegisteredInstancesPageViewModel : ChildViewModelBase, INavigationAware, INavigatedAware {
        public event PropertyChangedEventHandler PropertyChanged;

        public RegisteredInstancesPageViewModel(
            INavigationService navigationService,
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService) 
            : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService) {

            DeleteText = AppResources.DELETE_BUTTON;
        }

        private DelegateCommand<License> _tokenSelectedCommand;
        /// <summary>
        /// The command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public DelegateCommand<License> TokenSelectedCommand =>
            _tokenSelectedCommand ?? (_tokenSelectedCommand = new DelegateCommand<License>(TokenSelected));

        private DelegateCommand<License> _resetCommand;
        public DelegateCommand<License> ResetCommand =>
            _resetCommand ?? (_resetCommand = new DelegateCommand<License>(Reset));

        /// <summary>
        /// Runs for TokenSelectedCommand. The dialog shows the serial number, and cancelling leaves
        /// storage and the list unchanged.
        /// </summary>
        private async void TokenSelected(License token) {
            var answer = await _dialogService.DisplayAlertAsync(
                AppResources.WARN_TITLE,
                AppResources.DELETE_TOKEN_CONFIRMATION + "\n\n" + token.SerialNumber,
                AppResources.DELETE_BUTTON,
                AppResources.CANCEL_BUTTON);

            if (answer) {
                try {
                    IsLoading = true;

                    if (token is FastAuthLicense) {
                        var licenses = await CrossFastAuthSDK.Current.Storage.GetFastAuthLicensesAsync();
                        var senderId = ((FastAuthLicense)token).FcmSenderId;
                        // The license being deleted is still in storage here, so it is part of
                        // this count. The FCM token is deleted only when the count is exactly 1.
                        // For example, two licenses with the same sender id give a count of 2, so
                        // the token is kept for the other license.
                        if (licenses.Where(license => license.FcmSenderId.Equals(senderId)).Count() == 1) {
                            try {
                                await _firebaseService.DeleteToken(senderId, "FCM");
                            } catch (Exception e) {
                                await _dialogService.DisplayAlertAsync(
                                    AppResources.ERROR_TITLE,
                                    AppResources.FAST_AUTH_DELETETION_FAILED,
                                    AppResources.ACCEPT_BUTTON);
                                // Returning here skips the storage deletion, so the license stays
                                // in storage and in the list. The finally block still clears
                                // IsLoading.
                                return;
                            }
                        }
                    }

                    await CrossFastAuthSDK.Current.Storage.DeleteLicenseAsync(token);

                    Tokens.Remove(token);
                    // Replacing the collection gives the setter a different reference, so it
                    // raises a change notification for Tokens.
                    Tokens = new ObservableCollection<License>(Tokens);
                } finally {
                    IsLoading = false;
                }
            }
        }

        private string deleteText;
        public string DeleteText {
            get { return deleteText; }
            set {
                if (string.Equals(deleteText, value)) {
                    return;
                }
                deleteText = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<License> tokens;
        public ObservableCollection<License> Tokens {
            get { return tokens; }
            set {
                // ObservableCollection does not override Equals, so this compares references.
                // Assigning the same instance raises no notification.
                if (Equals(Tokens, value)) {
                    return;
                }
                tokens = value;
                OnPropertyChanged();
            }
        }

        public async void OnNavigatedTo(INavigationParameters parameters) {
            Initialize(parameters);

            // GetLicensesAsync is used here, not GetFastAuthLicensesAsync, so the list can include
            // licenses that are not FastAuthLicense.
            var licenses = await CrossFastAuthSDK.Current.Storage.GetLicensesAsync();
            Tokens = new ObservableCollection<License>(licenses);
        }

        private bool isLoading = false;
        public bool IsLoading {
            get { return isLoading; }
            set {
                if (isLoading == value) {
                    return;
                }
                isLoading = value;
                OnPropertyChanged();
            }
        }

        private async void Reset(License token) {
            // For a license that is not a FastAuthLicense, Reset does nothing and shows no dialog.
            if (token is FastAuthLicense) {
                var answer = await _dialogService.DisplayAlertAsync(
                    AppResources.WARN_TITLE,
                    AppResources.FCM_TOKEN_RESET_CONFIRMATION + "\n\n" + token.SerialNumber,
                    AppResources.ACCEPT_BUTTON,
                    AppResources.CANCEL_BUTTON);

                if (answer) {
                    try {
                        IsLoading = true;
                        // The token is deleted without the shared-sender check used in
                        // TokenSelected.
                        await _firebaseService.DeleteToken(((FastAuthLicense)token).FcmSenderId, "FCM");

                        var results = await Utilities.UpdateFCMTokenAsync(_firebaseService);
                        // Only results for this license are checked. All returns true on an empty
                        // sequence, so success is shown if no result matches the license. For
                        // example, results [this license: Updated, another license: failed] count
                        // as success.
                        if (results.Where(r => r.License.Equals(token)).All(
                                r => r.Status.Equals(UpdateFCMTokenStatus.Updated))) {

                            await _dialogService.DisplayAlertAsync(
                                AppResources.SUCCESS_TITLE,
                                AppResources.FCM_TOKEN_UPDATED_SUCCESSFULLY,
                                AppResources.ACCEPT_BUTTON);

                        } else {
                            await _dialogService.DisplayAlertAsync(
                               AppResources.ERROR_TITLE,
                               AppResources.FCM_TOKEN_UPDATE_FAILED,
                               AppResources.ACCEPT_BUTTON);
                        }

                    } catch (Exception e) {
                        // Any exception from the token deletion or the update shows the same
                        // message as a result that is not Updated.
                        await _dialogService.DisplayAlertAsync(
                           AppResources.ERROR_TITLE,
                           AppResources.FCM_TOKEN_UPDATE_FAILED,
                           AppResources.ACCEPT_BUTTON);
                    } finally {
                        IsLoading = false;
                    }
                }
            }
        }
    }
}
