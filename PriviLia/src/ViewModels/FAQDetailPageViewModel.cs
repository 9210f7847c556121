/*
 * Holds the answer text of one FAQ entry, taken from the ApplicationInfo passed under the "info"
 * navigation parameter when the page is navigated to.
 */
using Prism.Mvvm;
using Prism.Navigation;
using PriviLia.Models;
using System;

namespace PriviLia.ViewModels
{
    public class FAQDetailPageViewModel : BindableBase, INavigationAware
    {
        private String _information;

        public bool IsLogoScreensVisible
        {
            get { return _isLogoScreensVisible; }
            set
            {
                if (Equals(_isLogoScreensVisible, value))
                {
                    return;
                }

                _isLogoScreensVisible = value;
                OnPropertyChanged(nameof(IsLogoScreensVisible));
            }
        }
        private bool _isLogoScreensVisible = true;

        public String Information {
						get { return _information; }
						set
            {
                // An ordinal comparison skips unchanged text; otherwise SetProperty stores the new
                // value and raises the change notification.
                if (String.Equals(_information, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetProperty(ref _information, value);
            }
        }

        public FAQDetailPageViewModel()
        {

        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
            
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            ApplicationInfo applicationInfo = (ApplicationInfo)parameters["info"];
            // A null value leaves Information as it was; otherwise the entry's Info text is shown.
            if(applicationInfo != null)
            {
                Information = applicationInfo.Info;
            }
        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {
            
        }
    }
}
