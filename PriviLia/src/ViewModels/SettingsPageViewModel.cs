/*
 * View model for the settings screen. It exposes three commands: one hands PIN setup to the
 * injected login service, and the other two push the FAQ and about pages through the navigation
 * service inherited from ChildViewModelBase. The PIN button caption starts as the edit-PIN
 * resource text.
 */
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using System;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
	public class SettingsPageViewModel : ChildViewModelBase
	{
		public DelegateCommand SetupPinCommand
		{
			get => setupPinCommand;
			set
			{
				if (setupPinCommand == value)
					return;

				setupPinCommand = value;
				OnPropertyChanged(nameof(SetupPinCommand));
			}
		}

		public DelegateCommand ShowFAQCommand
		{
			get => showFAQCommand;
			set
			{
				if (showFAQCommand == value)
					return;

				showFAQCommand = value;
				OnPropertyChanged(nameof(ShowFAQCommand));
			}
		}

		public DelegateCommand ShowAboutCommand
		{
			get => showAboutCommand;
			set
			{
				if (showAboutCommand == value)
					return;

				showAboutCommand = value;
				OnPropertyChanged(nameof(ShowAboutCommand));
			}
		}

		public string PINButtonText
		{
			get => _pinButtonText;
			set
			{
				if (_pinButtonText == value)
					return;

				// SetProperty stores the value and raises the change notification itself, unlike
				// the command setters above, which call OnPropertyChanged by hand.
				SetProperty(ref _pinButtonText, value);
			}
		}

		private DelegateCommand setupPinCommand;
		private DelegateCommand showFAQCommand;
		private DelegateCommand showAboutCommand;
		private string _pinButtonText;
		private ILoginService LoginService;


		public SettingsPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
									 INotificationHandler notificationHandler, IMessage messageService, ILoginService loginService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
		{
			SetupPinCommand = new DelegateCommand(SetupPIN);
			ShowFAQCommand = new DelegateCommand(ShowFAQ);
			ShowAboutCommand = new DelegateCommand(ShowAbout);
			// Assigns the field directly, so no change notification is raised during construction.
			_pinButtonText = AppResources.MSG_PIN_EDIT;
			LoginService = loginService;
		}


		/// <summary>
		/// An async void command handler: the command returns before the PIN flow finishes, and
		/// exceptions from SetApplicationPinAsync are not caught here.
		/// </summary>
		private async void SetupPIN()
		{
			await LoginService.SetApplicationPinAsync();
		}

		private async void ShowFAQ()
		{
			// In Prism's overload this means no parameters, non-modal navigation (false) and
			// animation (true); ShowAbout uses the same arguments.
			await _navigationService.NavigateAsync("FAQPage", null, false, true);
		}

		private async void ShowAbout()
		{
			await _navigationService.NavigateAsync("AboutPage", null, false, true);
		}


	}
}
