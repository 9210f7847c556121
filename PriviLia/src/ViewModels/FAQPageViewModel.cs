/*
 * Lists the FAQ questions and opens a detail page for the one the user picks. The constructor
 * fills ApplicationFAQ from eight localized question and answer resource pairs.
 * QuestionSelectedCommand navigates to FAQDetailPage, passing the chosen ApplicationInfo under the
 * "info" key that FAQDetailPageViewModel reads.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Models;
using PriviLia.Helpers;
using PriviLia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class FAQPageViewModel : ChildViewModelBase
    {
        #region Constants

        internal const string FAQ_QUESTION_PREFIX = "FAQ_QUESTION";
        internal const string FAQ_ANSWER_PREFIX = "FAQ_ANSWER";

        #endregion

        #region Commands
        private DelegateCommand<ApplicationInfo> _questionSelectedCommand;
        /// <summary>
        /// Created on first access and reused afterwards, so every binding gets the same command
        /// instance.
        /// </summary>
        public DelegateCommand<ApplicationInfo> QuestionSelectedCommand => _questionSelectedCommand ?? (_questionSelectedCommand = new DelegateCommand<ApplicationInfo>(QuestionSelected));
        #endregion

        #region Properties

        private ObservableCollection<ApplicationInfo> _applicationFAQ;

        public ObservableCollection<ApplicationInfo> ApplicationFAQ
        {
            get => _applicationFAQ;
            set
            {
                // ObservableCollection compares by reference, so assigning the same instance does
                // nothing, while a new instance replaces the whole list and notifies the view.
                if (Equals(ApplicationFAQ, value))
                {
                    return;
                }
                SetProperty(ref _applicationFAQ, value);
            }
        }
        #endregion

        public FAQPageViewModel(
                                INavigationService navigationService,
                                IPageDialogService dialogService, 
                                ICloseApp closeApp, 
                                IFirebaseServiceId firebaseService,
                                INotificationHandler notificationHandler,
                                IMessage messageService)
                                : base(navigationService, dialogService, closeApp, firebaseService, notificationHandler, messageService)
        {
            ApplicationFAQ = new ObservableCollection<ApplicationInfo>();

            // Title carries the question and Info the answer; the list order here is the display
            // order, and the items are then added one by one to the collection created above.
            var questions = new List<ApplicationInfo>() {
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION1, Info=AppResources.FAQ_ANSWER1 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION2, Info = AppResources.FAQ_ANSWER2 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION3, Info = AppResources.FAQ_ANSWER3 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION4, Info = AppResources.FAQ_ANSWER4 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION5, Info = AppResources.FAQ_ANSWER5 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION6, Info = AppResources.FAQ_ANSWER6 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION7, Info = AppResources.FAQ_ANSWER7 },
                    new ApplicationInfo() { Title = AppResources.FAQ_QUESTION8, Info = AppResources.FAQ_ANSWER8 },
                };

            questions.ForEach(ApplicationFAQ.Add);

        }

        private async void QuestionSelected(ApplicationInfo info)
        {
            // The entry is passed as-is under "info", so the detail page displays that entry's
            // Info text.
            var param = new NavigationParameters();
            param.Add("info", info);
            await _navigationService.NavigateAsync("FAQDetailPage", param);
        }
    }
}
