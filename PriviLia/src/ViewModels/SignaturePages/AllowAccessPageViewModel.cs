/*
 * Allow-access page view model that adds nothing to SignaturePageViewModel: it forwards every
 * service to the base constructor and so inherits the request loading, the accept and deny
 * commands, and the denial of a still-pending request.
 */
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.ViewModels;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.ViewModels.SignaturePages
{
	public class AllowAccessPageViewModel : SignaturePageViewModel
	{
		public new event PropertyChangedEventHandler PropertyChanged;

		public AllowAccessPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService,
		 INotificationHandler notificationHandler, IMessage messageService, ISignerService signerService) : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler,
																												   messageService, signerService)
		{

		}
	}
}
