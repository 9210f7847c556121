/*
 * Menu view model with one command per signature page variant. Each command pushes one fixed route
 * through the inherited navigation service, with no navigation parameters, non-modally and
 * animated. The commands are created once in the constructor; their setters raise a change
 * notification only when a different instance is assigned.
 */
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.ViewModels.SignaturePages
{
	public class SignaturePagesHomePageViewModel : ChildViewModelBase

	{
		public new event PropertyChangedEventHandler PropertyChanged;
		public DelegateCommand OpenAllowAccessPageCommand
		{
			get => openAllowAccessPageCommand;
			set
			{
				if (openAllowAccessPageCommand == value)
					return;

				openAllowAccessPageCommand = value;
				OnPropertyChanged(nameof(OpenAllowAccessPageCommand));
			}
		}

		public DelegateCommand OpenAllowAccessPopUpPageCommand
		{
			get => openAllowAccessPopUpPageCommand;
			set
			{
				if (openAllowAccessPopUpPageCommand == value)
					return;

				openAllowAccessPopUpPageCommand = value;
				OnPropertyChanged(nameof(OpenAllowAccessPopUpPageCommand));
			}
		}

		public DelegateCommand OpenAllowTransactionModalPageCommand
		{
			get => openAllowTransactionModalPageCommand;
			set
			{
				if (openAllowTransactionModalPageCommand == value)
					return;

				openAllowTransactionModalPageCommand = value;
				OnPropertyChanged(nameof(OpenAllowTransactionModalPageCommand));
			}
		}

		public DelegateCommand OpenAllowTransactionPageCommand
		{
			get => openAllowTransactionPageCommand;
			set
			{
				if (openAllowTransactionPageCommand == value)
					return;

				openAllowTransactionPageCommand = value;
				OnPropertyChanged(nameof(OpenAllowTransactionPageCommand));
			}
		}

		private DelegateCommand openAllowAccessPageCommand;
		private DelegateCommand openAllowAccessPopUpPageCommand;
		private DelegateCommand openAllowTransactionModalPageCommand;
		private DelegateCommand openAllowTransactionPageCommand;

		public SignaturePagesHomePageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
	 INotificationHandler notificationHandler, IMessage messageService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
		{
			// Each command wraps an async void handler, so executing it starts navigation and
			// returns at once, and exceptions thrown by NavigateAsync are not caught in this
			// class.
			OpenAllowAccessPageCommand = new DelegateCommand(OpenAllowAccessPage);
			OpenAllowAccessPopUpPageCommand = new DelegateCommand(OpenAllowAccessPopUpPage);
			OpenAllowTransactionModalPageCommand = new DelegateCommand(OpenAllowTransactionModalPage);
			OpenAllowTransactionPageCommand = new DelegateCommand(OpenAllowTransactionPage);
		}

		/// <summary>
		/// The arguments after the route are: no parameters, non-modal navigation (false) and
		/// animation (true). The other three handlers use the same values and differ only in the
		/// route name.
		/// </summary>
		private async void OpenAllowAccessPage()
		{
			await _navigationService.NavigateAsync("AllowAccessPage", null, false, true);
		}
		private async void OpenAllowAccessPopUpPage()
		{
			await _navigationService.NavigateAsync("AllowAccessPopUpPage", null, false, true);
		}
		private async void OpenAllowTransactionModalPage()
		{
			await _navigationService.NavigateAsync("AllowTransactionModalPage", null, false, true);
		}
		/// <summary>
		/// AllowTransactionPageViewModel reads no navigation parameters in its own Initialize, so
		/// this route works without any.
		/// </summary>
		private async void OpenAllowTransactionPage()
		{
			await _navigationService.NavigateAsync("AllowTransactionPage", null, false, true);
		}

	}
}
