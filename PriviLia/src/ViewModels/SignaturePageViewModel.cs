/*
 * Drives the screen where the user answers a pending FastAuth request. Initialize reads the
 * request from the navigation parameters and fills the title, body and button labels. The accept
 * and deny commands hand the request to the injected signer service. The Result field tracks
 * whether the request is still pending; while it is, the app entering the background or the user
 * navigating away triggers a denial. An invalid-certificate error on accept detours through a
 * confirmation popup, and the accept call is repeated only when that popup reports acceptance.
 */
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.ViewModels.SignaturePages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.ViewModels
{
	public class SignaturePageViewModel : ChildViewModelBase, INavigationAware

	{
		public static readonly string RESULT_ACCEPTED = "ACCEPT";
		public static readonly string RESULT_DENIED = "DENIED";
		public static readonly string SIGNATURE_PAGE_RESULT = "SIGNATURE_PAGE_RESULT";

		public new event PropertyChangedEventHandler PropertyChanged;
		private string _title;
		private string _body;
		private string _buttonSignLabel = AppResources.ACCEPT_BUTTON;
		private string _buttonRejectLabel = AppResources.REVOKE_BUTTON;
		private bool _isLoading;
		private PendingFastAuth PendingFastAuth;
		private ISignerService Signer;
		/// <summary>
		/// Starts as PENDING, the enum's first member and therefore its default. It becomes
		/// ACCEPTED or DENIED only after a signer call succeeds or the certificate popup decides.
		/// </summary>
		private ResultEnum Result;

		public string Title
		{
			get => _title;
			set
			{
				if (_title == value)
					return;

				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public string Body
		{
			get => _body;
			set
			{
				if (_body == value)
					return;

				_body = value;
				OnPropertyChanged(nameof(Body));
			}
		}

		public string ButtonSignLabel
		{
			get => _buttonSignLabel;
			set
			{
				if (_buttonSignLabel == value)
					return;

				_buttonSignLabel = value;
				OnPropertyChanged(nameof(ButtonSignLabel));
			}
		}
		public string ButtonRejectLabel
		{
			get => _buttonRejectLabel;
			set
			{
				if (_buttonRejectLabel == value)
					return;

				_buttonRejectLabel = value;
				OnPropertyChanged(nameof(ButtonRejectLabel));
			}
		}

		public bool IsLoading
		{
			get => _isLoading;
			set
			{
				if (_isLoading == value)
					return;

				_isLoading = value;
				// IsNotLoading is computed from IsLoading, so its change is announced here as
				// well.
				OnPropertyChanged(nameof(IsNotLoading));
				OnPropertyChanged(nameof(IsLoading));
			}
		}

		public bool IsNotLoading
		{
			get
			{
				return !IsLoading;
			}
		}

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


		private INavigationService navigation;
		private DelegateCommand _acceptCommand;
		private DelegateCommand _denyCommand;

		public SignaturePageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
		 INotificationHandler notificationHandler, IMessage messageService, ISignerService signer) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
		{
			AcceptCommand = new DelegateCommand(Accept);
			DenyCommand = new DelegateCommand(Deny);
			navigation = navigationService;
			// The field is already false, so the setter's equality check returns early and raises
			// nothing.
			IsLoading = false;
			Signer = signer;
		}

		public override void Initialize(INavigationParameters parameters)
		{
			base.Initialize(parameters);
			Utilities.ResetSession();

			// The caller must pass a PendingFastAuth under the "pendingFastAuth" key; a value of
			// another type throws on this cast, and a null value throws on the property reads
			// below.
			PendingFastAuth = (PendingFastAuth)parameters["pendingFastAuth"];

			Title = PendingFastAuth.NotificationTitle;
			Body = PendingFastAuth.NotificationBody;
			// The comparison is ordinal and case-sensitive, and a null Purpose throws. Any value
			// other than exactly "AUTHENTICATION" is handled as a transaction whose challenge is
			// decoded from base64.
			if (PendingFastAuth.Purpose.Equals("AUTHENTICATION"))
			{
				ButtonSignLabel = AppResources.ACCEPT_BUTTON;
				ButtonRejectLabel = AppResources.DENY_BUTTON;
			}
			else
			{
				TransactionChallenge transactionChallenge = TransactionChallenge.FromBase64(PendingFastAuth.Challenge);
				// The notification body stays unless the decoded challenge carries non-empty data,
				// which then replaces it.
				if (!string.IsNullOrEmpty(transactionChallenge.Data.Data))
				{
					Body = transactionChallenge.Data.Data;
				}

				ButtonSignLabel = AppResources.SIGN_BUTTON;
				ButtonRejectLabel = AppResources.REVOKE_BUTTON;
			}
			// The subscriber key is the runtime Type, not this instance, so all view models of the
			// same class share one key. Unsubscribing first prevents a duplicate handler, and any
			// one instance unsubscribing removes the handler for all of them.
			Xamarin.Forms.MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");

			Xamarin.Forms.MessagingCenter.Subscribe<Page>(GetType(), "EnteredBackground", s =>
			{
				if (Result == ResultEnum.PENDING)
				{
					// DenyAsync is started without being awaited; it catches every exception
					// itself and reports it in an alert.
					DenyAsync();
				}
			});
		}

		public void OnNavigatedTo(INavigationParameters parameters)
		{
		}

		public override void OnNavigatedFrom(INavigationParameters parameters)
		{
			// The background handler is removed before the pending check, so leaving the page
			// denies at most once from here.
			Xamarin.Forms.MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");
			if (Result == ResultEnum.PENDING)
			{
				Deny();
			}
		}

		/// <summary>
		/// Protected, which lets the popup subclasses call it from their close commands; the task
		/// returned by DenyAsync is discarded.
		/// </summary>
		protected void Deny()
		{
			Utilities.ResetSession();
			DenyAsync();
		}

		private void Accept()
		{
			Utilities.ResetSession();
			AcceptAsync();
		}

		private async Task AcceptAsync()
		{
			try
			{
				await CallAction(Signer.AcceptAsync, false);
				// Result changes only when the signer call returns without throwing, so a failed
				// accept leaves the request pending and it is still denied on leaving.
				Result = ResultEnum.ACCEPTED;
			}
			catch (Exception ex) when (ex is SignatureExpiredException || ex is SignatureNotFoundException || ex is NotBelongToUserException
							   || ex is SignVerificationException || ex is HttpRequestException || ex is TokenNotAssociatedException)
			{
				// The filtered SDK and HTTP errors and the general catch below show the same
				// alert. InvalidCertificateException is left out of the filter so it reaches its
				// own handler.
				await _dialogService.DisplayAlertAsync("Error happened", ex.Message, AppResources.MSG_OK);
			}
			catch (InvalidCertificateException ex)
			{
				// The popup receives the request under "PendingFastAuth" with a capital P, unlike
				// the key Initialize reads, and its returned "Result" parameter is converted to
				// bool.
				var status = await _navigationService.NavigateAsync("PopupAcceptInvalidCertificatePage", new NavigationParameters{
					{
						"PendingFastAuth",
						PendingFastAuth
					} });
				if (status.Success)
				{

					// Convert.ToBoolean turns a null result into false, which marks the request
					// denied.
					bool accepted = Convert.ToBoolean(status.Parameters["Result"]);
					if (accepted)
						Result = ResultEnum.ACCEPTED;
					else
					{
						Result = ResultEnum.DENIED;
					}
				}

				// If navigation to the popup failed, Result keeps its prior value, normally
				// PENDING, and the accept call is not repeated.
				if (Result == ResultEnum.ACCEPTED)
				{
					try
					{

						// The repeat passes the same false flag. Any failure, including another
						// certificate error, is shown and marks the request denied.
						await CallAction(Signer.AcceptAsync, false);
					}
					catch (Exception ex2)
					{
						await _dialogService.DisplayAlertAsync("Error happened", ex2.Message, AppResources.MSG_OK);
						Result = ResultEnum.DENIED;
					}
				}
			}
			catch (Exception ex)
			{
				await _dialogService.DisplayAlertAsync("Error happened", ex.Message, AppResources.MSG_OK);
			}

		}

		/// <summary>
		/// Unlike AcceptAsync, a certificate error here has no popup path and is only reported; on
		/// any failure Result stays PENDING.
		/// </summary>
		private async Task DenyAsync()
		{
			try
			{
				await CallAction(Signer.DenyAsync, false);
				Result = ResultEnum.DENIED;
			}
			catch (Exception ex) when (ex is SignatureExpiredException || ex is SignatureNotFoundException || ex is NotBelongToUserException
							   || ex is SignVerificationException || ex is HttpRequestException || ex is InvalidCertificateException || ex is TokenNotAssociatedException)
			{
				await _dialogService.DisplayAlertAsync("Error happened", ex.Message, AppResources.MSG_OK);
			}
			catch (Exception ex)
			{
				await _dialogService.DisplayAlertAsync("Error happened", ex.Message, AppResources.MSG_OK);
			}
		}

		/// <summary>
		/// Invokes the signer operation on the current request with the given certificate flag and
		/// null for the last three arguments. It returns true whenever it returns at all, because
		/// failures propagate as exceptions to the caller.
		/// </summary>
		private async Task<bool> CallAction(Func<PendingFastAuth, bool?, IList<string>, IList<string>, string, Task> action, bool allowAnyHTTPSCertificate)
		{
			try
			{
				await action(PendingFastAuth, allowAnyHTTPSCertificate, null, null, null);
			}
			catch (InvalidCertificateException e)
			{
				throw e;
			}
			return true;
		}

		enum ResultEnum
		{
			PENDING, ACCEPTED, DENIED
		}
	}
}
