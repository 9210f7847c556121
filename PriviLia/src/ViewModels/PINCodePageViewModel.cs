/*
 * Runs a six-digit PIN keypad screen that either checks an existing application PIN or lets the
 * user choose and confirm a new one. OnNavigatedTo reads the purpose and attempt count from the
 * navigation parameters. Keypad presses then arrive through PINCommand at PINUpdated, and every
 * change to the entered text redraws six dot images through the EnteredPIN setter. Outcomes go to
 * the login service: success paths set Result to OK before leaving, and OnNavigatedFrom reports
 * not-authenticated and a null PIN otherwise. The remaining attempt count is mirrored into
 * Settings so the next visit starts from it, and Initialize can try native authentication first
 * when a fallback is requested.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Prism.Unity;
using PriviLia.Helpers;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class PINCodePageViewModel : BindableBase, INavigationAware, INavigatedAware, IInitialize
    {

        /// <summary>
        /// Holds the parameters from the latest OnNavigatedTo call.
        /// </summary>
        private INavigationParameters _parameters;

        private string _enteredPIN;

        /// <summary>
        /// Private, so only this class changes it. The setter turns the text length into dot
        /// images: with length n, the first n slots get the filled circle and the rest the empty
        /// one. For example, "123" fills slots 1 to 3 and leaves 4 to 6 empty.
        /// </summary>
        private string EnteredPIN
        {
            get => _enteredPIN;
            set
            {
                if (string.Equals(_enteredPIN, value, StringComparison.Ordinal)) return;

                _enteredPIN = value;
                OnPropertyChanged(nameof(EnteredPIN));

                // Lengths above six match no branch and leave the dots as they were. PINUpdated
                // never lets the text grow past six characters.
                if(_enteredPIN.Length == 0)
                {
                    ImageSource1 = _circle;
                    ImageSource2 = _circle;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if(_enteredPIN.Length == 1)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circle;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 2)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 3)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 4)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 5)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circleFilled;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 6)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circleFilled;
                    ImageSource6 = _circleFilled;
                }
            }
        }

        private string _title;

        /// <summary>
        /// The page heading. It also carries prompts and error text such as the remaining-attempts
        /// message.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal)) return;

                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// The six ImageSource properties each hold the image for one digit position. Only the
        /// EnteredPIN setter and the constructor assign them.
        /// </summary>
        private ImageSource _imageSource1;

        public ImageSource ImageSource1
        {
            get => _imageSource1;
            set
            {
                if (Equals(_imageSource1, value)) return; 

                SetProperty(ref _imageSource1, value);
            }
        }

        private ImageSource _imageSource2;

        public ImageSource ImageSource2
        {
            get => _imageSource2;
            set
            {
                if (Equals(_imageSource2, value)) return; 

                SetProperty(ref _imageSource2, value);
            }
        }

        private ImageSource _imageSource3;

        public ImageSource ImageSource3
        {
            get => _imageSource3;
            set
            {
                if (Equals(_imageSource3, value)) return;
                
                SetProperty(ref _imageSource3, value);
            }
        }

        private ImageSource _imageSource4;

        public ImageSource ImageSource4
        {
            get => _imageSource4;
            set
            {
                if (Equals(_imageSource4, value)) return;
                
                SetProperty(ref _imageSource4, value);
            }
        }

        private ImageSource _imageSource5;

        public ImageSource ImageSource5
        {
            get => _imageSource5;
            set
            {
                if (Equals(_imageSource5, value)) return;
                
                SetProperty(ref _imageSource5, value);
            }
        }

        private ImageSource _imageSource6;

        public ImageSource ImageSource6
        {
            get => _imageSource6;
            set
            {
                if (Equals(_imageSource6, value)) return;
                
                SetProperty(ref _imageSource6, value);
            }
        }

        /// <summary>
        /// Both images are loaded once in the constructor and shared by all six slots. Because of
        /// this, the Equals checks in the slot setters compare the same two instances.
        /// </summary>
        private ImageSource _circle;
        private ImageSource _circleFilled;
        private INavigationService _navigationService;
        private IPageDialogService _dialogService;
        private ICloseApp _closeAppService;
        private IMessage _messageService;
        private ILoginService _loginService;
        /// <summary>
        /// Empty until the first valid entry in a setup flow. While it is set, the next six digits
        /// are treated as the confirmation.
        /// </summary>
        private string _firstPIN;
        private DelegateCommand<string> _pinCommand;

        /// <summary>
        /// Bound to the keypad. Each press sends a digit string, or "DEL" for backspace.
        /// </summary>
        public DelegateCommand<string> PINCommand
        {
            get => _pinCommand;
            set
            {
                if (Equals(PINCommand, value)) return;

                _pinCommand = value;
                OnPropertyChanged(nameof(PINCommand));
            }
        }

        /// <summary>
        /// Both dot-visibility properties return true unconditionally.
        /// </summary>
        public bool IsDotVisible5 { get { return true; } }

        public bool IsDotVisible6 { get { return true; } }

        enum ResultEnum
        {
            OK,
            CANCELLED
        };

        /// <summary>
        /// Starts as CANCELLED and becomes OK only on a successful path. OnNavigatedFrom reads it
        /// to decide whether to report a cancellation.
        /// </summary>
        ResultEnum Result = ResultEnum.CANCELLED;

        /// <summary>
        /// Overwritten in OnNavigatedTo from Settings, so this initial value matters only if no
        /// purpose is supplied.
        /// </summary>
        private int _attemptsLeft = Settings.MaxApplicationPINAttempts;
        /// <summary>
        /// Set from the "purpose" parameter. PINUpdated acts only on "Auth", "Setup" and
        /// "InitialSetup".
        /// </summary>
        private string Purpose;

        public PINCodePageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeAppService, IMessage messageService, ILoginService loginService)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _closeAppService = closeAppService;
            _messageService = messageService;
            _loginService = loginService;

            // At this point _circle is still null, so the setter fills all six slots with null.
            // The assignments below replace them with the real empty circle.
            EnteredPIN = "";

            _circle = ImageSource.FromFile("img_circle.png");
            _circleFilled = ImageSource.FromFile("img_circle_filled.png");

            ImageSource1 = _circle;
            ImageSource2 = _circle;
            ImageSource3 = _circle;
            ImageSource4 = _circle;
            ImageSource5 = _circle;
            ImageSource6 = _circle;

            PINCommand = new DelegateCommand<string>(PINUpdated);
        }

        /// <summary>
        /// Handles one keypad press. Input is ignored while locked out or once the PIN is full, and
        /// nothing is checked until exactly six characters are present. Then the Auth or setup
        /// branch runs. Any exception shows its message and resets to the first setup step.
        /// </summary>
        private async void PINUpdated(string value)
        {
            try
            {
                // A lockout blocks every key, DEL included.
                if (_attemptsLeft <= 0) return;

                 if (value == "DEL")
                {
                    if (EnteredPIN.Length > 0)
                        EnteredPIN = EnteredPIN.Remove(EnteredPIN.Length - 1);
                    return;
                }

                // A seventh digit is dropped, which keeps the dot setter within its six cases.
                if (EnteredPIN.Length == 6) return;

                EnteredPIN = EnteredPIN + value;

                if (EnteredPIN.Length != 6) return;

                if (Purpose == "Auth")
                {
                    if (await _loginService.VerifyApplicationPinAsync(EnteredPIN))
                    {
                        // A correct PIN restores the full attempt count both here and in Settings.
                        _attemptsLeft=Settings.MaxApplicationPINAttempts;
                        Settings.ApplicationPINAttemptsLeft = _attemptsLeft;

                        Utilities.StartSessionCheck(_closeAppService, _navigationService);

                        // The screen closes before the login service is told on iOS and after it
                        // is told on Android. Result is set to OK before either GoBackAsync, so
                        // OnNavigatedFrom does not report a cancellation.
                        Result = ResultEnum.OK;
                        if (Device.RuntimePlatform.Equals(Device.iOS)) await _loginService.NavigationService.GoBackAsync();
                        _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.AuthenticatedWithApplicationPIN);

                        if (Device.RuntimePlatform.Equals(Device.Android))
                                await _navigationService.GoBackAsync();

                        return;
                    }

                    // A wrong PIN costs one attempt and clears the dots. For example, with three
                    // attempts left, the count drops to 2 and the title ends with " 2". Reaching 0
                    // locks the page through the guard at the top.
                    _attemptsLeft--;
                    Settings.ApplicationPINAttemptsLeft = _attemptsLeft;
                    EnteredPIN = "";

                    if (_attemptsLeft > 0)
                    {
                        Title = AppResources.ERROR_WRONG_PIN + " " + _attemptsLeft;
                    }
                    else
                    {
                        Title = AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS;
                        _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.Locked);
                    }

                    return;
                }

                // Setup is a two-pass flow. The first full entry is checked with isValid and
                // stored in _firstPIN, and the second full entry must match it exactly.
                if (Purpose == "Setup" || Purpose == "InitialSetup")
                {
                    if (string.IsNullOrEmpty(_firstPIN))
                    {
                        // A trivial PIN clears the entry but keeps _firstPIN empty, so the user
                        // stays on the first pass.
                        if (!isValid(EnteredPIN))
                        {
                            EnteredPIN = "";

                            await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_PIN_TRIVIAL, AppResources.MSG_OK);
                            return;
                        }
                         
                        _firstPIN = EnteredPIN;
                        EnteredPIN = "";
                        Title = AppResources.MSG_CONFIRM_PIN;
                    }
                    else
                    {
                        // A matching confirmation resets the attempt count, marks the user logged
                        // in, starts the session check, then shows a success alert before handing
                        // the PIN over.
                        if (_firstPIN.Equals(EnteredPIN))
                        {
                            Settings.ApplicationPINAttemptsLeft = Settings.MaxApplicationPINAttempts;
                            Utilities.setLoggedIn(true);
                            Utilities.StartSessionCheck(_closeAppService, _navigationService);
                            await _dialogService.DisplayAlertAsync(AppResources.PIN_SET_SUCCESS_TITLE, AppResources.MSG_PIN_SET_SUCCESS, AppResources.MSG_OK);

                            INavigationParameters parameters = new NavigationParameters();
                            parameters.Add("Result", "PINSetupSuccessfull");
                            // EnteredPIN still holds the confirmed PIN here because it is not
                            // cleared on this path.
                            await _loginService.OnApplicationPinSet(EnteredPIN);
                            // Setting OK before GoBackAsync keeps OnNavigatedFrom from reporting a
                            // null PIN and a failed authentication.
                            Result = ResultEnum.OK;
                            await _navigationService.GoBackAsync(parameters);
                        }
                        else
                        {
                            // A mismatch drops both entries and returns to the first pass with the
                            // "desired PIN" prompt.
                            _firstPIN = "";
                            EnteredPIN = "";
                            Title = AppResources.MSG_PIN_DESIRED;

                            await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_PIN_DIFFERENT, AppResources.MSG_OK);
                        }
               
                    }
                }
            }
            catch (Exception ex)
            {
                // The reset below applies to every purpose. An Auth failure from an exception
                // therefore also ends with the setup prompt as the title and a cleared entry.
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, ex.Message, AppResources.MSG_OK);
                _firstPIN = "";
                EnteredPIN = "";
                Title = AppResources.MSG_PIN_DESIRED;
            }
        }

        /// <summary>
        /// Leaving without a successful path reports not-authenticated and a null PIN, so the login
        /// service always receives an outcome.
        /// </summary>
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
            if (Result == ResultEnum.CANCELLED)
            {
                _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.NotAuthenticated);
                _loginService.OnApplicationPinSet(null);
            }
        }


        /// <summary>
        /// Sets the title and attempt budget from the "purpose" parameter. If purpose is null,
        /// nothing changes and PINUpdated's branches do not run.
        /// </summary>
        public void OnNavigatedTo(INavigationParameters parameters)
        {
            _parameters = parameters;

            var purpose = (string)parameters["purpose"];
            if (purpose != null)
            {
                if(purpose.Equals("Auth"))
                    Title = AppResources.MSG_PIN_AUTH;
                if(purpose.Equals("Setup") || purpose.Equals("InitialSetup"))
                    Title = AppResources.MSG_PIN_DESIRED;
                if(purpose.Equals("Edit"))
                    Title = AppResources.MSG_PIN_ENTER;

                Purpose = purpose;

                // Setup flows always get the full budget. Other purposes resume the count
                // persisted in Settings, so failures carry over between visits.
                if (purpose.Equals("Setup") || purpose.Equals("InitialSetup"))
                {
                    _attemptsLeft = Settings.MaxApplicationPINAttempts;
                }
                else
                {
                    _attemptsLeft = Settings.ApplicationPINAttemptsLeft;
                    // A count of exactly 0 locks the page at once and reports Locked without
                    // waiting for input.
                    if (_attemptsLeft == 0)
                    {
                        Title = AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS;
                        _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.Locked);
                    }
                }
            }
        }

        /// <summary>
        /// When "Fallback" is present and true, native authentication is tried first. The value
        /// must be a bool or the cast throws. Only an Authenticated result closes the page; any
        /// other result leaves the keypad in use.
        /// </summary>
        public async void Initialize(INavigationParameters parameters)
        {
            if (parameters.ContainsKey("Fallback") && (bool)parameters["Fallback"])
            {
                var nativeResult = await _loginService.NativeAuthenticationAsync();
                if (nativeResult.Equals(NativeAuthenticationResult.Authenticated))
                {
                    // The platform order here matches the PIN path: Result is set to OK first,
                    // then iOS navigates back before the callback, and Android after it.
                    Result = ResultEnum.OK;
                    if (Device.RuntimePlatform.Equals(Device.iOS))
                        await _loginService.NavigationService.GoBackAsync(null, null,false);
                    
                    _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.AuthenticatedWithNative);
                    if (Device.RuntimePlatform.Equals(Device.Android))
                        await _navigationService.GoBackAsync(null, null, false);
                        
                }
            }
        }

        /// <summary>
        /// Rejects three patterns: all digits equal, an ascending run, and a descending run. Runs
        /// wrap from 9 to 0, and each check passes as soon as one adjacent pair breaks its pattern.
        /// </summary>
        private static bool isValid(string pin)
        {
            var patternBroken = false;

            // Looks for any two neighbours that differ. "111111" has none and is rejected.
            for (var i = 0; i < (pin.Length - 1); i++)
                if (pin[i] != pin[i + 1])
                {
                    patternBroken = true;
                    break;
                }

            if (!patternBroken)
            {
                return false;
            }
                

            patternBroken = false;

            // Subtracting 48 turns a '0'–'9' character into its digit. A PIN is rejected when each
            // next digit is the previous plus one mod 10: "123456" and "890123" both fail, since
            // (9+1)%10 is 0.
            for (var i = 0; i < (pin.Length - 1); i++)
                if ((pin[i]-48 + 1) % 10 != pin[i + 1]-48)
                {
                    patternBroken = true;
                    break;
                }

            if (!patternBroken)
            {
                return false;
            }

            patternBroken = false;

            // The same check reversed: each digit is the next plus one mod 10. "654321" and
            // "210987" are rejected.
            for (var i = 0; i < (pin.Length - 1); i++)
                if ((pin[i+1]-48 + 1) % 10 != pin[i]-48)
                {
                    patternBroken = true;
                    break;
                }

            if (!patternBroken)
            {
                return false;
            }
             

            // Reached only when the PIN broke all three patterns, for example "135790".
            return true;
        }
    }
}
