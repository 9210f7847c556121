/*
 * Base view model for child pages that ties app-wide MessagingCenter messages to whether the page
 * is active. Setting IsActive raises IsActiveChanged, and the two handlers attached in the
 * constructor respond to it. On activation they subscribe to the foreground, login, background,
 * notification and destroy messages; on deactivation they drop them. Destroy drops the messages
 * and detaches both handlers. The message handlers drive login, pending sign requests and push
 * navigation through the injected services in the protected fields. ScanQRCode wraps an Android
 * camera-permission check around the OpenScannerAsync hook.
 */
using System;
using Prism;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;
using PriviLia.Helpers;
using System.Collections.Generic;
using PriviLia.Models;
using Xamarin.Forms;
using PriviLia.Views;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Threading.Tasks;
using ZXing.Net.Mobile.Forms;
using Xamarin.Essentials;
using ZXing;
using FastAuthSDK.Models;

namespace PriviLia.ViewModels
{
    public abstract class ChildViewModelBase : BindableBase, IInitialize, IDestructible, IActiveAware
    {
        #region fields

        /// <summary>
        /// Injected by the constructor and shared with derived classes; the message handlers below
        /// capture these services.
        /// </summary>
        protected INavigationService _navigationService;
        protected IPageDialogService _dialogService;
        protected ICloseApp _closeApp;
        protected IFirebaseServiceId _firebaseService;
        protected INotificationHandler _notificationHandler;
        protected IMessage _messageService;
        #endregion
        #region Interface IActiveAware
        #pragma warning disable 0067
        public event EventHandler IsActiveChanged;
        #pragma warning restore 0067
        protected bool _isActive;

        /// <summary>
        /// Defaults to true and raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsLogoScreensVisible
        {
            get { return _isLogoScreensVisible; }
            set
            {
                if (Equals(_isLogoScreensVisible, value))
                {
                    return;
                }

                _isLogoScreensVisible = value;
                OnPropertyChanged(nameof(IsLogoScreensVisible));
            }
        }
        private bool _isLogoScreensVisible = true;

        public ChildViewModelBase(INavigationService navigationService,
                                  IPageDialogService dialogService,
                                  ICloseApp closeApp,
                                  IFirebaseServiceId firebaseService,
                                  INotificationHandler notificationHandler,
                                  IMessage messageService)
        {
            // Both handlers see every IsActiveChanged, and each checks IsActive itself, so on any
            // change exactly one of them acts.
            IsActiveChanged += HandleIsActiveTrue;
            IsActiveChanged += HandleIsActiveFalse;

            _navigationService = navigationService;
            _dialogService = dialogService;
            _closeApp = closeApp;
            _firebaseService = firebaseService;
            _notificationHandler = notificationHandler;
            _messageService = messageService;
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // The early return keeps RaiseIsActiveChanged from firing for an unchanged value;
                // SetProperty stores the new value before invoking it, so the handlers read the
                // updated IsActive.
                if (_isActive == value)
                {
                    return;
                }
                SetProperty(ref _isActive, value, RaiseIsActiveChanged);
            }
        }

        public virtual void SubscribeToEvents()
        {
            Utilities.ResetSession();

            // The subscriber key is the runtime type, so every instance of one derived class
            // shares it. Unsubscribing before each Subscribe leaves one handler per message for
            // that type, bound to the instance activated last, instead of stacking a duplicate on
            // every reactivation.
            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredForeground");
            MessagingCenter.Subscribe<Page>(GetType(), "EnteredForeground", (s) =>
            {
                // On return to the foreground, a logged-in user has notifications cleared and
                // pending sign requests fetched, not awaited; a logged-out user is sent to login
                // only on iOS.
                if (Utilities.isLoggedIn())
                {
                    _notificationHandler.ClearNotifications();
                    Utilities.SignPendingFastAuthAsync(_navigationService, _messageService, _dialogService);
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    Utilities.Login(_navigationService, _closeApp, _dialogService, _messageService);
                }
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "RequireLogin");
            MessagingCenter.Subscribe<Page>(GetType(), "RequireLogin", (s) =>
            {
                App app = (App)Xamarin.Forms.Application.Current;
                // Login starts only while the app reports itself in the foreground, so a
                // RequireLogin message that arrives in the background is ignored.
                if (!Utilities.isLoggedIn() && app.isRunningForeground) 
                { 
                    Utilities.Login(_navigationService, _closeApp, _dialogService, _messageService);
                }
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");
            MessagingCenter.Subscribe<Page>(GetType(), "EnteredBackground", (s) =>
            {
            });

            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened", (s, ea) =>
            {
                ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                IList<NotificationChallenge> challenges = new List<NotificationChallenge>();
                // The payload must hold a "challenge" entry, or the dictionary indexer throws. Its
                // Base64 value becomes a one-item list under "challenges", the key
                // GeneralNotificationsPage reads; the two flags ask for modal navigation without
                // animation.
                challenges.Add(NotificationChallenge.FromBase64(ea["challenge"]));

                var param = new NavigationParameters
                {
                    { "challenges", challenges }
                };
                _navigationService.NavigateAsync("GeneralNotificationsPage", param, true, false);
            });

            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "NotificationReceived");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "NotificationReceived", (s, ea) =>
            {
                ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                // Marks the launch as push-driven; only for a logged-in user are pending sign
                // requests fetched, marshalled onto the main thread.
                if (Utilities.isLoggedIn())
                {
                    Device.BeginInvokeOnMainThread(() => Utilities.SignPendingFastAuthAsync(_navigationService, _messageService, _dialogService)); 
                 }
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "Destroy");
            MessagingCenter.Subscribe<Page>(GetType(), "Destroy", (s) =>
            {
                // Lets any sender tear down these subscriptions for this type without calling
                // Destroy; the IsActiveChanged handlers stay attached, so a later activation
                // subscribes again.
                UnsubscribeEvents();
            });
        }
     
        #endregion
        #region Interface IDestructible

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
        }
        public virtual void Initialize(INavigationParameters parameters)
        {
        }
        public virtual void Destroy()
        {
            // Drops the messages, then detaches both activation handlers so later IsActive changes
            // no longer resubscribe.
            UnsubscribeEvents();

            IsActiveChanged -= HandleIsActiveTrue;
            IsActiveChanged -= HandleIsActiveFalse;
        }

        #endregion

        #region Interfaz ScanQRCode

        public void ScanQRCode()
        {
            // Not awaited, so the tap returns at once and exceptions from the scan task are not
            // observed here.
            ScanQRCodeAsync();
        }

        #endregion

        #region Raise

        protected virtual void RaiseIsActiveChanged()
        {
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        #region UnsubscribeEvents 
        protected void UnsubscribeEvents()
        {
            // Covers all six messages that SubscribeToEvents registers, keyed by the same type.
            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredForeground");
            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "NotificationReceived");
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened");
            MessagingCenter.Unsubscribe<Page>(GetType(), "Destroy");
            MessagingCenter.Unsubscribe<Page>(GetType(), "RequireLogin"); 
        }
        #endregion
        #region HandleIsActive 
        protected void HandleIsActiveTrue(object sender, EventArgs args)
        {
            if (!IsActive)
            {
                return;
            }
            SubscribeToEvents();
        }
        protected void HandleIsActiveFalse(object sender, EventArgs args)
        {
            if (IsActive)
            {
                return;
            }
            UnsubscribeEvents();
        }
        #endregion

        #region scanQR 

        /// <summary>
        /// The base body is empty, so ScanQRCode shows nothing unless a derived class overrides
        /// this hook.
        /// </summary>
        protected virtual async Task OpenScannerAsync()
        {

        }

        protected async Task ScanQRCodeAsync()
        {
            // Only Android checks the camera permission here; other platforms call the hook
            // directly.
            if (Device.RuntimePlatform == Device.Android)
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
                if (status == PermissionStatus.Granted)
                {
                    await OpenScannerAsync();
                }
                else
                {
                    // A missing permission is requested on the main thread, and a refusal shows a
                    // warning. A grant obtained here does not open the scanner; the scanner opens
                    // on a later call that finds the permission granted.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var requestStatus = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                        if (requestStatus != PermissionStatus.Granted)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await _dialogService.DisplayAlertAsync(
                                    AppResources.WARN_TITLE,
                                    AppResources.CAMERA_PERMISSION_MESSAGE,
                                    AppResources.MSG_OK
                                );
                            });
                        }
                    });
                }
            }
            else
            {
                await OpenScannerAsync();
            }
        }

        #endregion
    }
}
