/*
 * Modal variant of the signature screen: it inherits request loading and accept and deny handling
 * from SignaturePageViewModel, and adds a close command that denies the request plus a
 * TransactionText property.
 */
using FastAuthSDK;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels.SignaturePages
{
	public class AllowTransactionModalPageViewModel : SignaturePageViewModel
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

		/// <summary>
		/// Nothing in this class assigns TransactionText, so it stays null unless set from outside;
		/// decoded transaction data reaches the page through the inherited Body.
		/// </summary>
		public string TransactionText
		{
			get => _transactionText;
			set
			{
				if (_transactionText == value)
					return;

				_transactionText = value;
				OnPropertyChanged(nameof(TransactionText));
			}
		}


		private DelegateCommand closePopupCommand;

		private string _transactionText;

		public AllowTransactionModalPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
			INotificationHandler notificationHandler, IMessage messageService, ISignerService signerService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService, signerService)
		{
			ClosePopupCommand = new DelegateCommand(ClosePopup);
		}

		/// <summary>
		/// Defers entirely to the base, so the request and labels load exactly as in
		/// SignaturePageViewModel.
		/// </summary>
		public override void Initialize(INavigationParameters parameters)
		{
			base.Initialize(parameters);
		}

		private void ClosePopup()
		{
			Deny();
		}
	}
}
