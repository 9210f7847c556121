/*
 * Backs an about page with display strings for name, vendor, version, web address and the count of
 * registered instances, each of which raises change notification only when its value really
 * changes. Each time the page is navigated to, the license list is read asynchronously from the
 * SDK storage, and its count is cached and formatted into the instances text. The view-instances
 * command uses that cached count. It navigates to the registered instances page when at least one
 * license has been loaded, and otherwise shows a warning alert.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using FastAuthSDK;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

using PriviLia.Helpers;
using PriviLia.Services;

namespace PriviLia.ViewModels
{
	public class AboutPageViewModel : ChildViewModelBase, INavigatedAware
    {
		public event PropertyChangedEventHandler PropertyChanged;

        private DelegateCommand _viewInstancesCommand;
        public DelegateCommand ViewInstancesCommand
        {
            get => _viewInstancesCommand;
            set
            {
                // Assigning the same command instance again returns early, so bound views are not
                // told to refresh.
                if (object.Equals(_viewInstancesCommand, value))
                    return;

                _viewInstancesCommand = value;
                OnPropertyChanged();
            }
        }

        private string _aboutNameValueText = "Sample Portal";
        public string AboutNameValueText
        {
            get => _aboutNameValueText;
            set
            {
                // The comparison is ordinal, so a difference in casing counts as a change, while
                // an identical string skips the notification.
                if (string.Equals(_aboutNameValueText, value, StringComparison.Ordinal))
                    return;

                _aboutNameValueText = value;
                OnPropertyChanged();
            }
        }

        private string _aboutVendorValueText = "Sample Public Authority";
        public string AboutVendorValueText
        {
            get => _aboutVendorValueText;
            set
            {
                if (string.Equals(_aboutVendorValueText, value, StringComparison.Ordinal))
                    return;

                _aboutVendorValueText = value;
                OnPropertyChanged();
            }
        }
    
        private string _aboutVersionValueText = Settings.APP_VERSION;
        public string AboutVersionValueText
        {
            get => _aboutVersionValueText;
            set
            {
                if (string.Equals(_aboutVersionValueText, value, StringComparison.Ordinal))
                    return;

                _aboutVersionValueText = value;
                OnPropertyChanged();
            }
        }

        private string _aboutURLValueText = "https://www.authority.example";
        public string AboutURLValueText
        {
            get => _aboutURLValueText;
            set
            {
                if (string.Equals(_aboutURLValueText, value, StringComparison.Ordinal))
                    return;

                _aboutURLValueText = value;
                OnPropertyChanged();
            }
        }

        private string _aboutRegisteredInstancesValueText;
        public string AboutRegisteredInstancesValueText
        {
            get => _aboutRegisteredInstancesValueText;
            set
            {
                if (string.Equals(_aboutRegisteredInstancesValueText, value, StringComparison.Ordinal))
                    return;

                _aboutRegisteredInstancesValueText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This stays 0 until the first OnNavigatedTo call has finished loading, so ViewInstances
        /// shows the alert until then.
        /// </summary>
        int LicensesCount;

        public AboutPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IFirebaseServiceId firebaseService, INotificationHandler notificationHandler, IMessage messageService) 
                                    : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
        {
            // The command is created once here, and the setter raises a change notification for
            // it.
            ViewInstancesCommand = new DelegateCommand(ViewInstances);
        }

        /// <summary>
        /// Because this is async void, the caller does not await it, and the page can appear before
        /// the license count arrives.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        { 
            var licenses = await CrossFastAuthSDK.Current.Storage.GetLicensesAsync();
            LicensesCount = licenses.Count;
            // Three leading spaces go before the count, so 3 licenses gives "   3".
            AboutRegisteredInstancesValueText = "   " + LicensesCount.ToString();
        }
        async void ViewInstances()
        {
            // A count of zero, including the period before loading has finished, takes the alert
            // branch instead of navigating.
            if (LicensesCount > 0)
            {
                // The target page is resolved from its registered name string.
                await _navigationService.NavigateAsync("RegisteredInstancesPage");
            }
            else
            {
                await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
            }
        }
    }
}
