/*
 * Prism application entry point that clears per-run flags in the shared Properties dictionary,
 * forces a logout and opens the registered-devices screen on launch. Incoming app links are gated
 * on the application PIN and on login. They are then parsed as an authentication link or, failing
 * that, a registration link, and routed to the matching page with the link as a navigation
 * parameter. Lifecycle callbacks track whether the app is in the foreground. Every page named in
 * the navigation URIs here must be registered in RegisterTypes.
 */
using FastAuthSDK.i18n;
using FastAuthSDK.Models;
using Prism;
using Prism.Ioc;
using Prism.Plugin.Popups;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.Views;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Prism.Unity;
using PriviLia.Views.SignaturePages;
using System.Collections;

using Prism.Navigation;
using PriviLia.Models;
using System.Web;

namespace PriviLia
{
	public partial class App : PrismApplication
	{
		/// <summary>
		/// True from OnStart or OnResume until OnSleep.
		/// </summary>
		public bool isRunningForeground;
		public App() : this(null) { }
		/// <summary>
		/// Stays MANUAL unless a link arrives before any PIN exists, in which case it is set to
		/// DEEPLINK before the PIN setup flow is awaited.
		/// </summary>
		public LaunchMethod launchMethod = LaunchMethod.MANUAL;
		public App(IPlatformInitializer initializer) : base(initializer)
		{
		}
			
		protected async override void OnInitialized()
		{
            AppResources.Culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();      // set the Resource Manager to current culture


            InitializeComponent();


            // Each launch starts with no key-pair generation or signing marked as in progress,
            // registration off and an empty challenges list.
            Current.Properties.Remove("GeneratingKeyPair");
            Current.Properties.Remove("isSigning");
            Current.Properties["isRegistering"] = false;
            Current.Properties["challenges"] = new ArrayList();

            Utilities.setLoggedIn (false);
			// The navigation service is handed to the login service before Logout is called.
			ILoginService loginService = DependencyService.Get<ILoginService>();
			loginService.NavigationService = NavigationService;
            loginService.Logout();

            Strings.SignatureErrors[Strings.SignatureErrorKeys.CHALLENGE_NOT_FOUND_OR_SIGNED] = AppResources.ERROR_SIGN_FAILED;

            // The leading slash makes this an absolute Prism navigation, which replaces the whole
            // page stack.
            await NavigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage");
		}

		public void OnAppLinkRequestReceivediOS(Uri uri)
		{
			// On iOS, links whose scheme equals the package name are ignored here. Any other
			// scheme goes to the shared handler.
			if (!uri.Scheme.Equals(AppInfo.PackageName))
			{
				OnAppLinkRequestReceived(uri);
			}
		}

		protected async override void OnAppLinkRequestReceived(Uri uri)
		{
			ILoginService loginService = DependencyService.Get<ILoginService>();
			loginService.NavigationService = NavigationService;

			var appPINSet = await loginService.IsApplicationPinSetAsync();

			// With no PIN yet, the user is asked to set one, and a null or empty result abandons
			// the link. With a PIN already set, a locked service also drops the link.
			if (!appPINSet)
			{
				launchMethod = LaunchMethod.DEEPLINK;
				var appPin = await loginService.SetApplicationPinAsync();
				if (string.IsNullOrEmpty(appPin))
				{
					return;
				}
			}
			else
			{
				if (loginService.IsLocked)
				{
					return;
				}
			}

			// The link is parsed only after a successful login. A failed login drops it silently.
			await loginService.LoginAsync();
			if (!loginService.IsLoggedIn)
			{
				return;
			}

			var link = GetLink(uri);
			if (link != null)
			{
				if (link is AuthenticationLink)
				{
					var parameters = new NavigationParameters();
					parameters.Add("AuthenticationLink", link);
					await NavigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage", parameters);
				}
				else if (link is RegistrationLink)
				{
					var parameters = new NavigationParameters();
					parameters.Add("RegistrationLink", link);
					await NavigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage/RegistrationPage", parameters);
				}
			}
			else
			{
				var parameters = new NavigationParameters();
				parameters.Add("AlertTitle", AppResources.ERROR_TITLE);
				parameters.Add("AlertMessage", AppResources.ERROR_INVALID_ENTRY_POINT);
				await NavigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage", parameters);
			}

			// Only on iOS is the session reset and an EnteredForeground message sent with the main
			// page as sender.
			if (Device.RuntimePlatform == Device.iOS)
			{
				Utilities.ResetSession();
				MessagingCenter.Send(Current.MainPage, "EnteredForeground");
			}
		}

		/// <summary>
		/// Authentication parsing is tried first, so a URI that parses as both kinds is treated as
		/// authentication. If both parsers throw, null is returned, and the caller shows the
		/// invalid-entry-point alert.
		/// </summary>
		private Object GetLink(Uri uri)
		{
			try
			{
				return AuthenticationLink.From(uri);
			}
			catch (Exception)
			{
				try
				{
					return RegistrationLink.From(uri, true);
				}
				catch (Exception)
				{ }
			}
			return null;
		}

		protected override void RegisterTypes(IContainerRegistry container)
		{
            container.RegisterPopupNavigationService();

			container.RegisterForNavigation<NavigationPage>();
			container.RegisterForNavigation<FAQPage>();
			container.RegisterForNavigation<RegisteredDevicesPage>();
			container.RegisterForNavigation<RegistrationPage>();
			container.RegisterForNavigation<FAQDetailPage>();
			container.RegisterForNavigation<PINCodePage>();
			container.RegisterForNavigation<SettingsPage>();
			container.RegisterForNavigation<AboutPage>();
			container.RegisterForNavigation<RegisteredInstancesPage>();
			container.RegisterForNavigation<SignaturePage>();
            container.RegisterForNavigation<GeneralNotificationsPage>();

            container.RegisterForNavigation<SignaturePagesHomePage>();
            container.RegisterForNavigation<AllowAccessPage>();
            container.RegisterForNavigation<AllowAccessPopUpPage>();
            container.RegisterForNavigation<AllowTransactionModalPage>();
            container.RegisterForNavigation<AllowTransactionPage>();
        }

		protected override void OnStart()
		{
			base.OnStart();
			isRunningForeground = true;
		}

		protected override void OnResume()
		{
			isRunningForeground = true;
			Utilities.ResetSessionIfNotExpired(NavigationService);
		}

		protected override void OnSleep()
		{
			isRunningForeground = false;
		}

		private static string GetParameterValue(string query, string parameter)
		{
			// Returns null when the query has no such parameter.
			return HttpUtility.ParseQueryString(query)[parameter];
		}
	}
}
