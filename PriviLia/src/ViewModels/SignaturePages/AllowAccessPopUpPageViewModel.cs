/*
 * Popup variant of the signature screen: it inherits all request handling from
 * SignaturePageViewModel and adds a close command that counts as pressing deny.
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
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.ViewModels.SignaturePages
{
	public class AllowAccessPopUpPageViewModel : SignaturePageViewModel
	{
		public DelegateCommand ClosePopupCommand
		{
			get => closePopupCommand;
			set
			{
				if (closePopupCommand == value)
					return;

				closePopupCommand = value;
				OnPropertyChanged(nameof(ClosePopupCommand));
			}
		}

		private DelegateCommand closePopupCommand;

		public AllowAccessPopUpPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
		 INotificationHandler notificationHandler, IMessage messageService, ISignerService signerService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler,
																												  messageService, signerService) => ClosePopupCommand = new DelegateCommand(ClosePopup);

		/// <summary>
		/// A successful deny sets Result to DENIED, so the later OnNavigatedFrom sends no second
		/// denial. If the deny call fails, the request stays pending and leaving the popup denies
		/// it again.
		/// </summary>
		private void ClosePopup()
		{
			Deny();
		}
	}
}
