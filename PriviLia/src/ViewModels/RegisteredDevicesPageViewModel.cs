/*
 * Backs the main page that lists the user's registered licenses and offers scanning, registration,
 * settings, FAQ, PIN setup and the instance list. The constructor wires the commands, listens for
 * login-status changes and starts two repeating timers: one re-creates the TOTP collection every
 * second so bound views refresh, the other tries to sign pending authentications every eight
 * seconds. Activation runs InitModel, which drives PIN setup, login and registration, then
 * subscribes to messaging-center notifications, while OnNavigatedTo reloads the license counts and
 * routes on navigation parameters. Scanned codes reach the nested ScannerDelegate, which closes
 * the scanner page and handles the code according to its kind.
 */
namespace PriviLia.ViewModels
{
    using FastAuthSDK;
    using FastAuthSDK.Exceptions;
    using FastAuthSDK.Models;
    using Prism.Commands;
    using Prism.Navigation;
    using Prism.Services;
    using PriviLia.Helpers;
    using PriviLia.Services;
    using PriviLia.Views;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Xamarin.Forms;
    using ZXing;
    using ZXing.Net.Mobile.Forms;
    using ZXing.QrCode.Internal;
    using ZXing.QrCode;

    public partial class RegisteredDevicesPageViewModel : ChildViewModelBase, INavigationAware, INavigatedAware
    {
        /// <summary>
        /// Static, so every instance of this view model shares one value; the EnteredForeground
        /// handler sets it back to null each time the app returns to the foreground.
        /// </summary>
        private static IList<NotificationChallenge> NotificationChallenges;

        private DelegateCommand registerCommand;
        private DelegateCommand scanCommand;
        private DelegateCommand settingsCommand;
        private DelegateCommand setupPINCommand;
        private DelegateCommand faqCommand;
        private DelegateCommand registeredInstancesListCommand;
        private string viewNotificationsToolbarText;
        private ObservableCollection<TOTPLicense> totpLicenses;
        private string settingsText;
        private string faqText;
        private string registerText;
        private string deleteText;
        private bool isLoggedIn;
        private bool isLoading;
        private bool isRegistered;
        /// <summary>
        /// Starts as true, so the legend shows until something sets this to false.
        /// </summary>
        private bool isLegendVisible = true;
        private string scanQRText;
        private string legend;
        /// <summary>
        /// Assigned at the end of the constructor and used later for PIN setup, the login state and
        /// navigation hand-off in InitModel.
        /// </summary>
        private ILoginService loginService;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each bindable property below follows one pattern: the setter returns early when the new
        /// value equals the stored one, so no change notification is raised for a no-op assignment;
        /// otherwise it stores the value and notifies the view.
        /// </summary>
        public DelegateCommand RegisterCommand
        {
            get { return this.registerCommand; }
            set
            {
                if (object.Equals(this.registerCommand, value))
                {
                    return;
                }

                this.registerCommand = value;
                this.OnPropertyChanged(nameof(this.RegisterCommand));
            }
        }

        public DelegateCommand ScanCommand
        {
            get { return this.scanCommand; }
            set
            {
                if (object.Equals(this.scanCommand, value))
                {
                    return;
                }

                this.scanCommand = value;
                this.OnPropertyChanged(nameof(this.ScanCommand));
            }
        }

        public DelegateCommand SettingsCommand
        {
            get { return this.settingsCommand; }
            set
            {
                if (object.Equals(this.settingsCommand, value))
                {
                    return;
                }

                this.settingsCommand = value;
                this.OnPropertyChanged(nameof(this.SettingsCommand));
            }
        }

        public DelegateCommand SetupPINCommand
        {
            get { return this.setupPINCommand; }
            set
            {
                if (object.Equals(this.setupPINCommand, value))
                {
                    return;
                }

                this.setupPINCommand = value;
                this.OnPropertyChanged(nameof(this.SetupPINCommand));
            }
        }

        public DelegateCommand FAQCommand
        {
            get { return this.faqCommand; }
            set
            {
                if (object.Equals(this.faqCommand, value))
                {
                    return;
                }

                this.faqCommand = value;
                this.OnPropertyChanged(nameof(this.FAQCommand));
            }
        }

        public DelegateCommand RegisteredInstancesListCommand
        {
            get { return this.registeredInstancesListCommand; }
            set
            {
                if (object.Equals(this.registeredInstancesListCommand, value))
                {
                    return;
                }

                this.registeredInstancesListCommand = value;
                this.OnPropertyChanged(nameof(this.RegisteredInstancesListCommand));
            }
        }

        /// <summary>
        /// String properties compare ordinally, so a value that differs only by case still counts
        /// as a change and raises a notification.
        /// </summary>
        public String ViewNotificationsToolbarText
        {
            get
            {
                return this.viewNotificationsToolbarText;
            }
            set
            {
                if (string.Equals(this.viewNotificationsToolbarText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.viewNotificationsToolbarText = value;
                this.OnPropertyChanged(nameof(this.ViewNotificationsToolbarText));
            }
        }

        public ObservableCollection<TOTPLicense> TOTPLicenses
        {
            get
            {
                return this.totpLicenses;
            }
            set
            {
                // ObservableCollection uses reference equality, so any newly built collection
                // passes this check, even one with the same items; StartTimer relies on this to
                // force a refresh.
                if (object.Equals(this.TOTPLicenses, value))
                {
                    return;
                }

                this.totpLicenses = value;
                this.OnPropertyChanged(nameof(this.TOTPLicenses));
            }
        }

        public String SettingsText
        {
            get
            {
                return this.settingsText;
            }
            set
            {
                if (string.Equals(this.settingsText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.settingsText = value;
                this.OnPropertyChanged(nameof(this.SettingsText));
            }
        }

        public String FAQText
        {
            get 
            {
                return this.faqText;
            }
            set
            {
                if (string.Equals(this.faqText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.faqText = value;
                this.OnPropertyChanged(nameof(this.FAQText));
            }
        }

        public String RegisterText
        {
            get
            {
                return this.registerText;
            }
            set
            {
                if (string.Equals(this.registerText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.registerText = value;
                this.OnPropertyChanged(nameof(this.RegisterText));
            }
        }

        public String DeleteText
        {
            get
            {
                return this.deleteText;
            }
            set
            {
                if (string.Equals(this.deleteText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.deleteText = value;
                this.OnPropertyChanged(nameof(this.DeleteText));
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                return this.isLoggedIn;
            }
            set
            {
                if (this.isLoggedIn == value)
                {
                    return;
                }

                this.isLoggedIn = value;
                this.OnPropertyChanged(nameof(this.IsLoggedIn));
            }
        }


        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }
            set
            {
                if (this.isLoading == value)
                {
                    return;
                }

                this.isLoading = value;
                this.OnPropertyChanged(nameof(this.IsLoading));
            }
        }

        public bool IsRegistered
        {
            get
            {
                return this.isRegistered;
            }
            set
            {
                if (this.isRegistered == value)
                {
                    return;
                }

                this.isRegistered = value;
                this.OnPropertyChanged(nameof(this.IsRegistered));
            }
        }

        public bool IsLegendVisible
        {
            get
            {
                return this.isLegendVisible;
            }
            set
            {
                if (this.isLegendVisible == value)
                {
                    return;
                }

                this.isLegendVisible = value;
                this.OnPropertyChanged(nameof(this.IsLegendVisible));
            }
        }

        public String ScanQRText
        {
            get
            {
                return this.scanQRText;
            }
            set
            {
                if (string.Equals(this.scanQRText, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.scanQRText = value;
                this.OnPropertyChanged(nameof(this.ScanQRText));
            }
        }

        public String Legend
        {
            get
            {
                return this.legend;
            }
            set
            {
                if (string.Equals(this.legend, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.legend = value;
                this.OnPropertyChanged(nameof(this.Legend));
            }
        }

        /// <summary>
        /// Handler for the login service's status event; it copies the new state into IsLoggedIn,
        /// which notifies the view when the value actually changes.
        /// </summary>
        private void OnLoggedStatusChanged(bool isLoggedIn)
        {
            this.IsLoggedIn = isLoggedIn;
            RaisePropertyChanged(nameof(this.OnLoggedStatusChanged));
        }

        /// <summary>
        /// Starts as true, so only the first OnNavigatedTo call loads notifications; that call sets
        /// it to false before loading.
        /// </summary>
        private bool ForceNotificationRefresh = true;

        public RegisteredDevicesPageViewModel(
            INavigationService 
            navigationService, 
            IPageDialogService dialogService, 
            ICloseApp closeApp,
            IFirebaseServiceId firebaseService, 
            INotificationHandler notificationHandler, 
            IMessage messageService, 
            ILoginService loginService,
            IOSService osService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
        {
            // Both handlers listen to the same event: HandleIsActiveTrue returns at once unless
            // the page is now active, so activation work runs only on the transition to active.
            this.IsActiveChanged += this.HandleIsActiveTrue;
            this.IsActiveChanged += this.HandleIsActiveFalse;
            this.RegisterCommand = new DelegateCommand(this.RegisterToken);
            this.ScanCommand = new DelegateCommand(this.ScanQRCode);
            this.SettingsCommand = new DelegateCommand(this.ShowSettings);
            this.SetupPINCommand = new DelegateCommand(this.SetupPIN);
            this.FAQCommand = new DelegateCommand(this.ShowFAQ);
            this.RegisteredInstancesListCommand = new DelegateCommand(this.RegisteredInstancesList);
            // Uses the constructor parameter because the field is assigned only a few lines later.
            loginService.OnLoggedStatusChanged += OnLoggedStatusChanged;
            this.RegisterText = AppResources.REGISTER_TITLE;
            this.DeleteText = AppResources.DELETE_BUTTON;
            this.SettingsText = AppResources.SETTINGS_TITLE;
            this.FAQText = AppResources.FAQ_TITLE;
            this.IsLoading = false;
            this.IsRegistered = false;
            this.ScanQRText = AppResources.SCAN_QR_CODE_BUTTON;
            // Seeds the login state from the stored helper value; OnNavigatedTo later replaces it
            // with the login service's own IsLoggedIn.
            this.IsLoggedIn = PriviLia.Helpers.Utilities.isLoggedIn();
            // Both timers started here return true from their callbacks, so they keep running for
            // the life of the app and are started again for each new instance.
            this.StartTimer();
            this.loginService = loginService;
            CheckPendingsPeriodically();

            // On a rooted Android device the app shows a warning, wipes the SDK storage and the
            // settings, and then exits. The storage is cleared off the main thread and waited
            // for; the finally block makes sure the exit happens even if clearing throws.
            if (Device.RuntimePlatform.Equals(Device.Android) && osService.IsRooted())
            {
                messageService.LongAlert(AppResources.ROOTED_DEVICE_WARNING);
                try
                {
                    Task.Run(() => CrossFastAuthSDK.Current.Storage.ClearAsync()).GetAwaiter().GetResult();
                    Settings.Reset();
                }
                finally
                {
                    closeApp.Exit();
                }
            }
        }

        /// <summary>
        /// Polls every eight seconds for pending authentication requests to sign. It needs the
        /// application property "isRegistering" to be present and to hold a bool, because the value
        /// is cast directly; a missing key would throw inside the timer callback.
        /// </summary>
        private void CheckPendingsPeriodically()
        {
            TimeSpan time = TimeSpan.FromSeconds(8);
            App app = (App)Application.Current;

            Device.StartTimer(time, () => {

                // Signing is attempted only when no registration is running, the user is logged in
                // and the app is in the foreground, so pending requests are not processed behind a
                // registration flow or while the app is in the background.
                if(!(Boolean)Prism.PrismApplicationBase.Current.Properties["isRegistering"] &&
               Utilities.isLoggedIn() &&
               app.isRunningForeground)
                {
                    // Called without await, so the timer callback returns at once and the signing
                    // continues on its own.
                    Utilities.SignPendingFastAuthAsync(_navigationService, _messageService, _dialogService);
                }
                // Returning true keeps the timer repeating; false would stop it after this run.
                return true; });
        }

        private async void ShowFAQ()
        {
            await this._navigationService.NavigateAsync("FAQPage");
        }

        private async void SetupPIN()
        {
            // Delegates to the login service, which owns the PIN flow.
            await this.loginService.SetApplicationPinAsync();
        }

        private async void ShowSettings()
        {
            await this._navigationService.NavigateAsync("SettingsPage");
        }

        private async void RegisterToken()
        {
            await this._navigationService.NavigateAsync("RegistrationPage");
        }

        /// <summary>
        /// The choice rests on IsRegistered, which OnNavigatedTo, InitModel and
        /// ScannerDelegate.DidScanAsync keep in step with the stored license count; with no
        /// licenses the user gets a warning instead of an empty list.
        /// </summary>
        private async void RegisteredInstancesList()
        {
            if (this.IsRegistered)
            {
                await this._navigationService.NavigateAsync("RegisteredInstancesPage");
            }
            else
            {
                await this._dialogService.DisplayAlertAsync
                (
                    AppResources.WARN_TITLE,
                    AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE,
                    AppResources.MSG_OK);
            }
        }

        /// <summary>
        /// Opens a QR scanner page and gives it a ScannerDelegate that points back to this view
        /// model. The branch is chosen by comparing QRReaders.MLKIT with each reader value in turn:
        /// ZXing, then Scandit, then MLKit.
        /// </summary>
        protected override async Task OpenScannerAsync()
        {
            ScannerDelegate scannerDelegate = new ScannerDelegate(this);

            if (Helpers.QRReaders.MLKIT.Equals(Helpers.QRReaders.ZXING))
            {

                // Turns off the slower decoding modes and, together with the next line, limits
                // detection to QR codes.
                var options = new ZXing.Mobile.MobileBarcodeScanningOptions
                {
                    TryHarder = false,
                    AutoRotate = false,
                    TryInverted = false
                };
                options.PossibleFormats.Add(ZXing.BarcodeFormat.QR_CODE);

                var page = new ZXingScannerPage(options, new QRScannerOverlayView())
                {
                    Title = AppResources.LOGIN_TITLE
                };
                page.AutoFocus();
                // The result handler turns scanning off first, so further frames do not report the
                // same code again while it is being handled.
                page.OnScanResult += (result) =>
                {
                    page.IsScanning = false;
                    // Scan results can arrive off the UI thread; the bound properties, dialogs and
                    // navigation changes are made on the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // IsLoading stays true while the delegate handles the code, and the
                        // finally block clears it even when handling throws; any error is shown as
                        // an alert with the exception message.
                        this.IsLoading = true;
                        try
                        {
                            await scannerDelegate.DidScanAsync("QR", result.Text);
                        }
                        catch (Exception e)
                        {
                            await this._dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, e.Message, AppResources.MSG_OK);
                        }
                        finally
                        {
                            this.IsLoading = false;
                        }
                    });
                };

                await Application.Current.MainPage.Navigation.PushAsync(page);
            }
            else if (Helpers.QRReaders.MLKIT.Equals(Helpers.QRReaders.SCANDIT))
            {
                var scanditPage = new ScanditScannerPage(scannerDelegate)
                {
                    Title = AppResources.LOGIN_TITLE
                };
                await Application.Current.MainPage.Navigation.PushAsync(scanditPage);
            }
            else if (Helpers.QRReaders.MLKIT.Equals(Helpers.QRReaders.MLKIT))
            {

                // Limits the MLKit scanner to QR codes before the scanner page is created.
                BarcodeScanner.Mobile.Core.Methods.SetSupportBarcodeFormat(BarcodeScanner.Mobile.Core.BarcodeFormats.QRCode);

                MLKitQRScannerView mlkitPage = new MLKitQRScannerView(scannerDelegate)
                {
                    Title = AppResources.LOGIN_TITLE
                };

                await Application.Current.MainPage.Navigation.PushAsync(mlkitPage);
            }
        }

        /// <summary>
        /// Runs on each navigation to the page. It migrates stored data to the SDK, reads both
        /// license lists and derives IsRegistered and Legend from their combined count. For
        /// example, one FastAuth license and two TOTP licenses give total 3, so the legend reads
        /// "3" plus the plural label; a total of 1 uses the singular label and 0 uses the
        /// no-licenses text.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            await Utilities.MigrateToSDKAsync();
            var fastAuthLicenses = await CrossFastAuthSDK.Current.Storage.GetFastAuthLicensesAsync();
            var totpLicenses = await CrossFastAuthSDK.Current.Storage.GetTOTPLicensesAsync();
            this.IsLoggedIn = loginService.IsLoggedIn;
            this.TOTPLicenses = new ObservableCollection<TOTPLicense>(totpLicenses);
            var total = fastAuthLicenses.Count + totpLicenses.Count;
            this.IsRegistered = (total > 0);
            this.Legend = this.IsRegistered ?
                string.Format(
                    "{0} {1}",
                    total,
                    total == 1 ? AppResources.LEGEND_REGISTERED_LICENSE : AppResources.LEGEND_REGISTERED_LICENSES) :
                AppResources.LEGEND_NO_REGISTERED_LICENSES;

            // Only the first matching parameter is handled. A successful PIN setup leads to
            // registration only when no license exists yet; otherwise an authentication link, then
            // a title and message pair for an alert, is checked.
            if (!this.IsRegistered &&
                parameters.ContainsKey("Result") &&
                parameters["Result"].Equals("PINSetupSuccessfull"))
            {
                await this._navigationService.NavigateAsync("RegistrationPage");
            }
            else if (parameters.ContainsKey("AuthenticationLink"))
            {
                await this.HandleAuthenticationLinkAsync((AuthenticationLink)parameters["AuthenticationLink"]);
            }
            else if (parameters.ContainsKey("AlertTitle") && parameters.ContainsKey("AlertMessage"))
            {
                await this._dialogService.DisplayAlertAsync(
                    parameters["AlertTitle"].ToString(),
                    parameters["AlertMessage"].ToString(),
                    AppResources.MSG_OK);
            }

            // The flag is cleared before loading, so later navigations back to this page skip the
            // load.
            if (this.ForceNotificationRefresh)
            {
                this.ForceNotificationRefresh = false;
                await this.LoadNotificationsAsync();
            }

        }

        public async Task LoadNotificationsAsync()
        {

        }

        /// <summary>
        /// Called on activation without being awaited. With no application PIN set it only starts
        /// PIN setup; otherwise it migrates data, updates IsRegistered and, when no login is in
        /// progress and the user is logged out, or when the session has expired, runs the login
        /// flow and then opens registration if no license exists. The FCM token update runs on both
        /// paths.
        /// </summary>
        public async void InitModel()
        {
            this._notificationHandler.ClearNotifications();
            // Hands this page's navigation service to the login service so its PIN and login flows
            // navigate from this page.
            this.loginService.NavigationService = this._navigationService;

            if (!await loginService.IsApplicationPinSetAsync())
            {
                await loginService.SetApplicationPinAsync();
            }
            else
            {
                await Utilities.MigrateToSDKAsync();
                var fastAuthLicenses = await CrossFastAuthSDK.Current.Storage.GetFastAuthLicensesAsync();
                var totpLicenses = await CrossFastAuthSDK.Current.Storage.GetTOTPLicensesAsync();
                var total = fastAuthLicenses.Count + totpLicenses.Count;
                this.IsRegistered = total > 0;

                if ((!Utilities.isInLogging() &&
                    !Utilities.isLoggedIn()) ||
                    Utilities.IsSessionExpired())
                {
                    await Utilities.Login(this._navigationService, this._closeApp, this._dialogService, this._messageService);

                    if (!this.IsRegistered)
                    {
                        await this._navigationService.NavigateAsync("RegistrationPage");
                    }
                }
            }
            await Utilities.UpdateFCMTokenAsync(this._firebaseService);
        }

        /// <summary>
        /// Runs only on the change to active: it starts InitModel, lets the base class handle
        /// activation, then subscribes to three messages.
        /// </summary>
        protected void HandleIsActiveTrue(object sender, EventArgs args)
        {
            if (!this.IsActive)
            {
                return;
            }
            InitModel();
            base.HandleIsActiveTrue(sender, args);
            // The subscriber key is this.GetType(), a single value shared by all instances.
            // Unsubscribing first removes the earlier handler for that key, so repeated
            // activations leave at most one handler per message rather than stacking duplicates
            // that would fire several times.
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(this.GetType(), "GeneralNotificationReceived");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(this.GetType(), "GeneralNotificationReceived", (s, ea) =>
            {

                ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                try
                {
                    LoadNotificationsAsync();
                    try
                    {
                        Xamarin.Essentials.Vibration.Vibrate(TimeSpan.FromSeconds(0.5));
                    }
                    catch (Xamarin.Essentials.FeatureNotSupportedException)
                    {
                        // Feature not supported on device
                    }
                    catch (System.Exception)
                    {
                        // Other error has occurred.
                    }
                }
                catch (Exception)
                {
                }
            });

            MessagingCenter.Unsubscribe<Page>(this.GetType(), "EnteredForeground");
            MessagingCenter.Subscribe<Page>(this.GetType(), "EnteredForeground", (s) =>
            {
                // Drops the shared challenge cache so it is rebuilt after the app returns to the
                // foreground.
                NotificationChallenges = null;
                LoadNotificationsAsync();
                // A logged-in user gets pending authentications signed and the system
                // notifications cleared; a logged-out user on iOS is sent through the login flow,
                // and on other platforms nothing more happens.
                if (Utilities.isLoggedIn())
                {
                    _notificationHandler.ClearNotifications();
                    Utilities.SignPendingFastAuthAsync(_navigationService, _messageService, _dialogService);
                }
                else
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Utilities.Login(_navigationService, _closeApp, _dialogService,_messageService);
                    }
                }
            });

            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(this.GetType(), "GeneralNotificationOpened");
            // An opened notification must carry a "challenge" entry in Base64; a missing key makes
            // the dictionary lookup throw. The single decoded challenge is passed in a one-item
            // list under "challenges".
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(this.GetType(), "GeneralNotificationOpened", (s, ea) =>
            {
                
                    ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                    List<NotificationChallenge> challenges = new List<NotificationChallenge>();
                    challenges.Add(NotificationChallenge.FromBase64(ea["challenge"]));
                    var parms = new NavigationParameters()
                    {
                        { "challenges", challenges }
                    };
                    // Prism's third and fourth arguments request modal navigation without
                    // animation; the call is not awaited.
                    this._navigationService.NavigateAsync("GeneralNotificationsPage", parms, true, false);

            });

        }

        /// <summary>
        /// Ticks every second for the life of the app. Each tick wraps the current items in a new
        /// collection; the new reference passes the TOTPLicenses setter's equality check, so a
        /// change notification reaches the view and the time remaining on each TOTP entry is
        /// redrawn.
        /// </summary>
        private void StartTimer()
        {
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (this.TOTPLicenses != null)
                {
                    // Invoke PropertyChanged to refresh the time remaining.
                    this.TOTPLicenses = new ObservableCollection<TOTPLicense>(this.TOTPLicenses);
                }

                return true;
            });
        }

        /// <summary>
        /// Maps an exception to an alert title and message. The defaults are the authentication
        /// title and a generic signing failure; a SignatureException supplies its own message, an
        /// HttpRequestException gives the connection-failure text, and an
        /// InvalidCertificateException replaces both title and message with the insecure-connection
        /// texts. For example, a failed HTTP request yields (AUTHENTICATE_TITLE,
        /// ERROR_CONNECTION_FAILURE).
        /// </summary>
        private (string, string) GetErrorMessage(Exception e)
        {
            string errorMessage = AppResources.ERROR_SIGN_FAILED;
            string errorTitle = AppResources.AUTHENTICATE_TITLE;

            if (e is SignatureException signatureException)
            {
                errorMessage = signatureException.ErrorMessage;
            }
            else if (e is HttpRequestException)
            {
                errorMessage = AppResources.ERROR_CONNECTION_FAILURE;
            }
            else if (e is InvalidCertificateException)
            {
                errorMessage = AppResources.CONNECTION_NOT_SECURE_TRANSACTION_NOT_COMPLETED_DIALOG_BODY;
                errorTitle = AppResources.CONNECTION_NOT_SECURE_DIALOG_TITLE;
            }

            return (errorTitle, errorMessage);
        }

        /// <summary>
        /// Runs an authentication action with the challenge and the certificate flag, passing null
        /// for the last three arguments, and returns true once the action completes; any exception
        /// from the action reaches the caller.
        /// </summary>
        private async Task<bool> CallAction(Func<AuthenticationChallenge, bool?, IList<string>, IList<string>, string, Task> action, AuthenticationChallenge challenge, bool allowAnyHTTPSCertificate)
        {
            try
            {
                await action(challenge, allowAnyHTTPSCertificate, null, null, null);

                return true;
            }
            catch (InvalidCertificateException e)
            {
                throw e;
            }
        }

        public partial class ScannerDelegate : IScannerDelegate
        {
            /// <summary>
            /// The outer view model whose navigation service, dialog service and license properties
            /// the delegate uses and updates.
            /// </summary>
            private RegisteredDevicesPageViewModel registeredDevicesPageViewModel;

            public ScannerDelegate(RegisteredDevicesPageViewModel registeredDevicesPageViewModel)
            {
                this.registeredDevicesPageViewModel = registeredDevicesPageViewModel;
            }

            /// <summary>
            /// Closes the scanner page first, so every later dialog or navigation appears over the
            /// page beneath it. The code is then handled only when the user is logged in and the
            /// session is still valid; otherwise it is dropped after the page closes.
            /// </summary>
            public async Task DidScanAsync(string symbology, string code)
            {
                await Application.Current.MainPage.Navigation.PopAsync(true);

                if (Utilities.isLoggedIn() && !Utilities.IsSessionExpired())
                {
                    // The checks run in a fixed order and the first match wins: an authentication
                    // challenge, then a registration link, then an otpauth link; anything else
                    // gets the invalid-QR alert.
                    if (await AuthenticationChallenge.IsValidAuthenticationChallengeAsync(code))
                    {
                        var challenge = await AuthenticationChallenge.FromBase64Async(code);
                        await this.AuthenticateAsync(challenge);
                    }
                    else if (RegistrationLink.IsValidRegistrationLink(code, true, null))
                    {
                        var parms = new NavigationParameters()
                        {
                            { "RegistrationLink", RegistrationLink.From(new Uri(code), true, null) }
                        };
                        // Prism's arguments here ask for non-modal, animated navigation, with the
                        // parsed link passed to the registration page.
                        await this.registeredDevicesPageViewModel._navigationService.NavigateAsync("RegistrationPage", parms, false, true);
                    }
                    else if (OTPAuthLink.IsValidOTPAuthLink(code))
                    {
                        // Registers the otpauth token through the SDK; if that throws, no success
                        // alert is shown and the counts are not refreshed, and the exception
                        // reaches the scanner page's caller.
                        await CrossFastAuthSDK.Current.RegisterAsync(OTPAuthLink.From(code), true, null);
                        await this.registeredDevicesPageViewModel._dialogService.DisplayAlertAsync(
                            AppResources.SUCCESS_TITLE,
                            AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE,
                            AppResources.MSG_OK);

                        // Re-reads both license lists so IsRegistered and Legend match the stored
                        // state after registration, with the same counting rule as OnNavigatedTo:
                        // one license gives the singular label, more give the plural.
                        var fastAuthLicenses = await CrossFastAuthSDK.Current.Storage.GetFastAuthLicensesAsync();
                        var totpLicenses = await CrossFastAuthSDK.Current.Storage.GetTOTPLicensesAsync();
                        this.registeredDevicesPageViewModel.TOTPLicenses = new ObservableCollection<TOTPLicense>(totpLicenses);
                        var total = fastAuthLicenses.Count + totpLicenses.Count;
                        this.registeredDevicesPageViewModel.IsRegistered = total > 0;
                        this.registeredDevicesPageViewModel.Legend = this.registeredDevicesPageViewModel.IsRegistered ?
                            string.Format(
                                "{0} {1}",
                                total,
                                total == 1 ? AppResources.LEGEND_REGISTERED_LICENSE : AppResources.LEGEND_REGISTERED_LICENSES) :
                            AppResources.LEGEND_NO_REGISTERED_LICENSES;
                        // Reads the TOTP licenses from storage once more and sets a new
                        // collection, which again raises a change notification for the view.
                        this.registeredDevicesPageViewModel.TOTPLicenses = new ObservableCollection<TOTPLicense>(
                            await CrossFastAuthSDK.Current.Storage.GetTOTPLicensesAsync());
                    }
                    else
                    {
                        await this.registeredDevicesPageViewModel._dialogService.DisplayAlertAsync(
                            AppResources.ERROR_TITLE,
                            AppResources.ERROR_INVALID_QRCODE,
                            AppResources.MSG_OK);
                    }
                }
            }

            /// <summary>
            /// Same contract as the outer CallAction: null for the last three arguments, true once
            /// the action completes, and any exception from the action passed on to the caller.
            /// </summary>
            private async Task<bool> CallAction(Func<AuthenticationChallenge, bool?, IList<string>, IList<string>, string, Task> action, AuthenticationChallenge challenge, bool allowAnyHTTPSCertificate)
            {
                try
                {
                    await action(challenge, allowAnyHTTPSCertificate, null, null, null);

                    return true;
                }
                catch (InvalidCertificateException e)
                {
                    throw e;
                }
            }
        }
    }
}
