/*
 * Drives the registration screen, where a server address, username and password are typed in,
 * arrive in a registration link, or come from a scanned QR code, and are passed to the FastAuth
 * SDK to register tokens. Three "provided" flags are set when a link fills the fields, and each
 * setter also raises change notifications for the computed button-visibility properties that
 * depend on it. Links reach HandleRegistrationLinkAsync in two ways: as a navigation parameter in
 * Initialize after a login, or from a scanned code through the nested ScannerDelegate. That method
 * calls RegisterAsync once all three values are present, and RegisterAsync flags the app as
 * registering until it finishes and turns each failure into an alert.
 */
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Views;
using PriviLia.Views.SignaturePages;
using PriviLia.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using INotificationHandler = PriviLia.Services.INotificationHandler;

using BarcodeScanner.Mobile.Core;

namespace PriviLia.ViewModels
{
    public class RegistrationPageViewModel : ChildViewModelBase
    {

        /// <summary>
        /// Set only in HandleRegistrationLinkAsync, and true only when a link supplied a non-empty
        /// server that passed the white-list check.
        /// </summary>
        private bool _isURLProvided;


        public bool IsURLProvided
        {
            get => _isURLProvided;
            set
            {
                if (_isURLProvided == value) return;
                _isURLProvided = value;
                // Both button visibilities are computed from this flag, so they are notified here
                // as well; without this, bound buttons would keep stale visibility.
                OnPropertyChanged(nameof(IsQRCodeButtonVisible));
                OnPropertyChanged(nameof(IsRegisterButtonVisible));
                OnPropertyChanged(nameof(IsURLProvided));
            }
        }


        private bool _isUsernameProvided;

        public bool IsUsernameProvided
        {
            get => _isUsernameProvided;
            set
            {
                if (_isUsernameProvided == value) return;
                _isUsernameProvided = value;
                OnPropertyChanged(nameof(IsQRCodeButtonVisible));
                OnPropertyChanged(nameof(IsRegisterButtonVisible));
                OnPropertyChanged(nameof(IsUsernameProvided));
            }
        }

        private bool _isPasswordProvided;
        public bool IsPasswordProvided
        {
            get => _isPasswordProvided;
            set
            {
                if (_isPasswordProvided == value) return;
                _isPasswordProvided = value;
                OnPropertyChanged(nameof(IsQRCodeButtonVisible));
                OnPropertyChanged(nameof(IsRegisterButtonVisible));
                OnPropertyChanged(nameof(IsPasswordProvided));
            }
        }


        /// <summary>
        /// Starts true only when the built-in default address is empty or just a bare scheme,
        /// meaning the user must type a server; otherwise the URL field starts hidden.
        /// </summary>
        private bool _isURLVisible = string.IsNullOrEmpty("https://register.customer.example/") || "https://register.customer.example/".Equals("https://") || "https://register.customer.example/".Equals("http://");

        public bool IsURLVisible
        {
            get => _isURLVisible;
            set
            {
                if (_isURLVisible == value) return;
                _isURLVisible = value;
                OnPropertyChanged(nameof(IsRegisterButtonVisible));
                OnPropertyChanged(nameof(IsURLVisible));
            }
        }

        private string _serverURL = "https://register.customer.example/";
        public string ServerURL
        {
            get => _serverURL;
            set
            {
                // string.Equals is ordinal here; assigning an identical value raises no
                // notifications.
                if (string.Equals(_serverURL, value)) return;
                _serverURL = value;
                // IsEmptyServer is derived from ServerURL, so it is notified alongside it.
                OnPropertyChanged(nameof(IsEmptyServer));
                OnPropertyChanged(nameof(ServerURL));
            }
        }
        private string _username;
        public string Username
        {
            get => _username;
            set
            {
                if (string.Equals(_username, value)) return;
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }
        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value)) return;
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        private string _scanQRText;
        public string ScanQRText
        {
            get => _scanQRText;
            set
            {
                if (string.Equals(_scanQRText, value)) return;
                _scanQRText = value;
                OnPropertyChanged(nameof(ScanQRText));
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                // The QR button is hidden while loading, so its computed visibility must be
                // refreshed whenever loading toggles.
                OnPropertyChanged(nameof(IsQRCodeButtonVisible));
                OnPropertyChanged(nameof(IsLoading));


            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Example: not loading, and a link supplied URL, username and password gives false, hiding
        /// the scan button; with any one of them missing and nothing loading it gives true.
        /// </summary>
        public bool IsQRCodeButtonVisible => !IsLoading && (!IsPasswordProvided || !IsURLProvided || !IsUsernameProvided);
        public bool IsEmptyServer => string.IsNullOrEmpty(ServerURL) || ServerURL.Equals("https://") || ServerURL.Equals("http://");
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads !password || !username || (!url
        /// &amp;&amp; urlVisible). Example: password and username provided, URL not provided and
        /// URL field hidden gives false.
        /// </summary>
        public bool IsRegisterButtonVisible => !IsPasswordProvided || !IsUsernameProvided || !IsURLProvided && IsURLVisible;


        private DelegateCommand _registerCommand;
        public DelegateCommand RegisterCommand
        {
            get => _registerCommand;
            set
            {
                if (Equals(_registerCommand, value)) return;
                _registerCommand = value;
                OnPropertyChanged(nameof(RegisterCommand));
            }
        }

        private DelegateCommand _qrRegisterCommand;
        public DelegateCommand QRRegisterCommand
        {
            get => _qrRegisterCommand;
            set
            {
                if (Equals(_qrRegisterCommand, value)) return;
                _qrRegisterCommand = value;
                OnPropertyChanged(nameof(QRRegisterCommand));
            }
        }
        private DelegateCommand _openAccessSignaturePagesCommand;
        public DelegateCommand OpenAccessSignaturePagesCommand
        {
            get => _openAccessSignaturePagesCommand;
            set
            {
                if (Equals(_openAccessSignaturePagesCommand, value)) return;
                _openAccessSignaturePagesCommand = value;
                OnPropertyChanged(nameof(OpenAccessSignaturePagesCommand));
            }
        }


        /// <summary>
        /// Consulted only in Initialize, to see whether the login step succeeded.
        /// </summary>
        private ILoginService LoginService;
        public RegistrationPageViewModel(ILoginService loginService, INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService, INotificationHandler notificationHandler,IMessage messageService) : base(navigationService, dialogService,closeApp, firebaseService, notificationHandler,messageService)
        {
            RegisterCommand = new DelegateCommand(Register);
            QRRegisterCommand = new DelegateCommand(ScanQRCode);
            OpenAccessSignaturePagesCommand = new DelegateCommand(OpenAccessSignaturePages);
            IsLoading = false;
            ScanQRText = AppResources.SCAN_QR_CODE_BUTTON;
            FastAuthSDK.CrossFastAuthSDK.InitializeForPerformance();
            LoginService = loginService;

        }

        private async void OpenAccessSignaturePages()
        {
            // Prism arguments: no parameters, non-modal navigation, animated.
            await _navigationService.NavigateAsync(nameof(SignaturePagesHomePage), null, false, true);
        }


        /// <summary>
        /// allowAnyHTTPSCertificate is passed straight to the SDK; the callers here use the default
        /// false.
        /// </summary>
        private async Task RegisterAsync(bool allowAnyHTTPSCertificate = false)
        {
            try
            {
                // Marks a registration in progress for the rest of the app; the finally block
                // clears it whatever the outcome.
                Application.Current.Properties["isRegistering"] = true;
                IsLoading = true;

                // GetTokenAsync is handed over as the push-token factory, so the SDK asks for the
                // token itself with a sender ID.
                var licenses = await FastAuthSDK.CrossFastAuthSDK.Current.RegisterAsync(
                    serverUrl: ServerURL,
                    username: Username,
                    password: Password,
                    pushTokenFactory: GetTokenAsync,
                    allowAnyHTTPSCertificate: allowAnyHTTPSCertificate
                 );
                // An empty result is treated as an error: alert and stay on this page, with
                // finally still resetting the loading state.
                if (licenses.Count == 0)
                {

                    await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_NO_TOKENS, AppResources.MSG_OK);
                    return;
                }
                // One license shows the singular message, more than one shows the plural message.
                await _dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, (licenses.Count() == 1 ? AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE : AppResources.TOKENS_REGISTERED_SUCCESFULLY_MESSAGE), AppResources.MSG_OK);
                await _navigationService.GoBackAsync();
            }
            catch (InvalidCertificateException)
            {
                await _dialogService.DisplayAlertAsync(AppResources.CONNECTION_NOT_SECURE_DIALOG_TITLE, AppResources.CONNECTION_NOT_SECURE_REGISTRATION_NOT_COMPLETED_DIALOG_BODY, AppResources.MSG_OK);
                // The page is left only when server, username and password are all set; with any
                // of them missing the user stays here to complete the form. The later catch blocks
                // follow the same rule.
                if (IsEmptyServer || !IsUsernameProvided || !IsPasswordProvided)
                    return;
                await _navigationService.GoBackAsync();
            }
            catch (HttpRequestException)
            {
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_CONNECTION_FAILURE, AppResources.MSG_OK);
                if (IsEmptyServer || !IsUsernameProvided || !IsPasswordProvided)
                    return;
                await _navigationService.GoBackAsync();
            }
            catch (TaskCanceledException)
            {
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_CONNECTION_FAILURE, AppResources.MSG_OK);
                if (IsEmptyServer || !IsUsernameProvided || !IsPasswordProvided)
                    return;
                await _navigationService.GoBackAsync();
            }
            catch (AuthenticationException ex)
            {
                // An ACCESS_CHALLENGE code means the server expects a further response rather than
                // a plain failure.
                if ("ACCESS_CHALLENGE".Equals(ex.Code))
                {
                    if (RegistrationChallengeFeedback.TOAST.Equals(RegistrationChallengeFeedback.TOAST))
                    {
                        // The challenge reply goes to the message service, and clearing the
                        // password flag makes the register and QR buttons visible again so a new
                        // code can be entered.
                        _messageService.ChallengeAlert(ex.ReplyMessage);
                        IsPasswordProvided = false;
                    }
                    else
                    {
                        await _dialogService.DisplayAlertAsync(null, ex.Message, AppResources.MSG_OK);
                        if (!IsEmptyServer && IsUsernameProvided && IsPasswordProvided)
                            await _navigationService.GoBackAsync();
                    }
                    // Empties the password field whenever its flag is cleared, so the old code is
                    // not resent.
                    if (!IsPasswordProvided)
                        this.Password = "";
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, ex.Message, AppResources.MSG_OK);
                    if (IsEmptyServer || !IsUsernameProvided || !IsPasswordProvided)
                        return;
                    await _navigationService.GoBackAsync();
                }
            }
            catch (Exception generalEx)
            {
                // Any other failure shows its raw message, then follows the same stay-or-leave
                // rule.
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, generalEx.Message, AppResources.MSG_OK);

                if (IsEmptyServer || !IsUsernameProvided || !IsPasswordProvided)
                    return;
                await _navigationService.GoBackAsync();
            }
            finally
            {
                // Runs on success, early return and every catch, so the spinner and the
                // registering flag can never stay set.
                IsLoading = false;
                //it should be false after registration
                Application.Current.Properties["isRegistering"] = false;
            }
        }
        private void Register()
        {
            Utilities.ResetSession();
            if (ServerURL.StartsWith("https://") && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                RegisterAsync();
        }



        /// <summary>
        /// Chooses one scanner implementation by comparing the configured reader constants. Every
        /// branch pushes a scanner page onto MainPage's navigation stack and hands it the same
        /// ScannerDelegate, which receives the decoded text.
        /// </summary>
        protected override async Task OpenScannerAsync()
        {
            ScannerDelegate scannerDelegate = new ScannerDelegate(this);
            if (QRReaders.MLKIT.Equals(QRReaders.ZXING))
            {
                var options = new MobileBarcodeScanningOptions()
                {
                    TryHarder = false,
                    AutoRotate = false,
                    TryInverted = false
                };
                // Restricts decoding to QR codes, so other barcode types are ignored.
                options.PossibleFormats.Add(ZXing.BarcodeFormat.QR_CODE);


                var qrScanPage = new ZXingScannerPage(options, new QRScannerOverlayView() { ReadQRLabelText = AppResources.READ_QR_REGISTER }) { Title = AppResources.REGISTER_TITLE };
                qrScanPage.AutoFocus();
                // Scanning is switched off before dispatching, so further frames do not report the
                // same code again.
                qrScanPage.OnScanResult += (result) =>
                {
                    // Stop scanning
                    qrScanPage.IsScanning = false;

                    // Pop the page and show the result
                    Device.BeginInvokeOnMainThread(() =>
                    {

                        // DidScanAsync navigates and shows dialogs, so it is marshalled to the
                        // main thread.
                        scannerDelegate.DidScanAsync("QR", result.Text);

                    });
                };

                await Application.Current.MainPage.Navigation.PushAsync(qrScanPage);
            }
            else if (QRReaders.MLKIT.Equals(QRReaders.SCANDIT))
            {
                ScanditScannerPage page = new ScanditScannerPage(scannerDelegate)
                {
                    Title = AppResources.REGISTER_TITLE
                };
                await Application.Current.MainPage.Navigation.PushAsync(page);
            }
            else if (QRReaders.MLKIT.Equals(QRReaders.MLKIT)) {

                // The MLKit scanner is limited to QR codes before its view is created.
                Methods.SetSupportBarcodeFormat(BarcodeFormats.QRCode);
                
                MLKitQRScannerView page = new MLKitQRScannerView(scannerDelegate) { 
                    ReadQRLabelText = AppResources.READ_QR_REGISTER, 
                    Title = AppResources.REGISTER_TITLE 
                };
                await Application.Current.MainPage.Navigation.PushAsync(page);
            }
        }
        /// <summary>
        /// Bridges scanner pages to this view model. Being nested, it can reach the view model's
        /// navigation and dialog services and its private HandleRegistrationLinkAsync.
        /// </summary>
        public class ScannerDelegate : IScannerDelegate
        {
            private RegistrationPageViewModel registrationPageViewModel;

            public ScannerDelegate(RegistrationPageViewModel registrationPageViewModel)
            {
                this.registrationPageViewModel = registrationPageViewModel;

            }

            public async Task DidScanAsync(string symbology, string code)
            {

                // Always pops the scanner page first. The code is acted on only with a valid,
                // unexpired login; otherwise nothing further happens and no alert is shown.
                await registrationPageViewModel._navigationService.GoBackAsync();
                if (Utilities.isLoggedIn() && !Utilities.IsSessionExpired())
                {


                    // An otpauth link is registered directly through the SDK, a registration link
                    // goes through the same path as a navigation parameter, and anything else is
                    // reported as an invalid QR code.
                    if (OTPAuthLink.IsValidOTPAuthLink(code))
                    {
                        OTPAuthLink otpauthLink = OTPAuthLink.From(code);
                        await CrossFastAuthSDK.Current.RegisterAsync(otpauthLink, true);
                        await registrationPageViewModel._dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
                        // This second pop also leaves the registration page after the success
                        // alert.
                        await registrationPageViewModel._navigationService.GoBackAsync();
                    }
                    else if (RegistrationLink.IsValidRegistrationLink(code, true))
                    {
                        await registrationPageViewModel.HandleRegistrationLinkAsync(RegistrationLink.From(new System.Uri(code), true));
                    }
                    else
                    {
                        await registrationPageViewModel._dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_INVALID_QRCODE, AppResources.MSG_OK);

                    }
                }

            }
        }



        /// <summary>
        /// Acts only when the navigation parameters carry a RegistrationLink. The login flow runs
        /// first, and the link is handled only if the login service then reports a logged-in user.
        /// </summary>
        public override async void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            if (parameters.ContainsKey(nameof(RegistrationLink)))
            {


                await Utilities.Login(_navigationService, _closeApp, _dialogService, _messageService);
                if (LoginService.IsLoggedIn)
                {
                    this.HandleRegistrationLinkAsync((RegistrationLink)parameters[nameof(RegistrationLink)]);

                }
            }
        }

        /// <summary>
        /// Fills the form from a link and registers automatically once server, username and
        /// password are all present. A server that is null or not white-listed is ignored, leaving
        /// ServerURL and IsURLProvided as they were.
        /// </summary>
        private async Task HandleRegistrationLinkAsync(RegistrationLink registrationLink)
        {
            if (registrationLink.Server != null && IxranixWhiteList.IsWhiteListed(registrationLink.Server.ToString()))
            {
                ServerURL = registrationLink.Server.ToString();
                IsURLProvided = !string.IsNullOrEmpty(ServerURL);

            }
            // The link's Session becomes the username and its Code becomes the password; empty
            // values clear the matching provided flag.
            Username = registrationLink.Session;
            IsUsernameProvided = !string.IsNullOrEmpty(Username);

            Password = registrationLink.Code;
            IsPasswordProvided = !string.IsNullOrEmpty(Password);
            // The URL field is shown only when the link gave no server and the built-in default is
            // empty or a bare scheme.
            IsURLVisible = !IsURLProvided && (string.IsNullOrEmpty("https://register.customer.example/") || "https://register.customer.example/".Equals("https://") || "https://register.customer.example/".Equals("http://"));

            if (!IsEmptyServer && IsUsernameProvided && IsPasswordProvided)
            {
                await this.RegisterAsync();
            }
        }

        /// <summary>
        /// Requests an "FCM" token for the sender ID. Any exception is swallowed and null is
        /// returned, so the SDK receives no token instead of an error.
        /// </summary>
        private async Task<string> GetTokenAsync(string senderID)
        {
            try
            {

                return await _firebaseService.GetTokenAsync(senderID, "FCM");
            }
            catch (Exception )
            {

                return null;
            }
        }
    }
}
