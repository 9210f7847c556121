/*
 * Standalone transaction page view model that does not derive from SignaturePageViewModel and uses
 * no signer service. Initialize fills TransactionText with a fixed descriptive text before the
 * base initialization runs. Both the accept and the deny command simply pop the page with
 * GoBackAsync and pass no parameters back, so the previous page receives nothing that tells the
 * two buttons apart.
 */
using FastAuthSDK;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.ViewModels.SignaturePages
{
	public class AllowTransactionPageViewModel : ChildViewModelBase

	{
		public new event PropertyChangedEventHandler PropertyChanged;

		public DelegateCommand AcceptCommand
		{
			get => _acceptCommand;
			set
			{
				if (_acceptCommand == value)
					return;

				_acceptCommand = value;
				OnPropertyChanged(nameof(AcceptCommand));
			}
		}

		public DelegateCommand DenyCommand
		{
			get => _denyCommand;
			set
			{
				if (_denyCommand == value)
					return;

				_denyCommand = value;
				OnPropertyChanged(nameof(DenyCommand));
			}
		}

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

		private DelegateCommand _acceptCommand;
		private DelegateCommand _denyCommand;

		private string _transactionText;

		public AllowTransactionPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
		 INotificationHandler notificationHandler, IMessage messageService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
		{
			AcceptCommand = new DelegateCommand(Accept);
			DenyCommand = new DelegateCommand(Deny);
		}

		public override void Initialize(INavigationParameters parameters)
		{
			// Reassigned on every Initialize. Paragraphs are separated by "\n\n" newlines, except
			// one "\\n" sequence, which in C# is a backslash followed by n and shows as those two
			// characters, not as a line break.
			TransactionText = "Ixranix is a complete strong authentication platform that helps prevent takeover and online fraud by securing the access to all your cloud and on-premises applications and data. " +
							  "\n\n It includes a large portfolio of strong authentication methods and form factors that allow you to choose the best method for your users and your organization." +
							  "\n\n Ixranix comes with a rich functionality for all contexts of user access management and with broad integration capabilities.It has minimal impact on your existing infrastructure and can be deployed in the cloud or on - premise. " +
							  "\n\n With Ixranix you can address securely all your applications access needs: " +
							  "\n\n Protect access to your web and network " +
							  "\n\nDeploy Strong Authentication to your cloud, on - premise and custom Mobile applications \\n" +
							  "Choose the most practical and security adequate authentication method and " +
							  "\n\nEasily integrate Ixranix within your infrastructure or in the cloud " +
							  "\n\nFacilitate user access management " +
							  "\n\nChoose the best licensing model for your needs (perpetual, subscription, pay per use)";

			// The base initialization runs after the text is set, so TransactionText already holds
			// its value when ChildViewModelBase.Initialize executes.
			base.Initialize(parameters);
		}

		/// <summary>
		/// An async void command handler: the command returns before navigation completes, and
		/// exceptions from GoBackAsync are not caught here.
		/// </summary>
		private async void Accept()
		{
			await _navigationService.GoBackAsync();
		}

		/// <summary>
		/// Identical to Accept; denying performs no action beyond leaving the page.
		/// </summary>
		private async void Deny()
		{
			await _navigationService.GoBackAsync();
		}
	}
}
