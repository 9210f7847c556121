/*
 * Lists registered licences and, when a row is tapped, shows an action sheet whose options pass
 * that licence to commands on the page's view model. Delete is always offered, while token reset
 * appears only for FastAuthLicense items.
 */
using Acr.UserDialogs;
using FastAuthSDK.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisteredInstancesPage : ContentPage
    {
        public RegisteredInstancesPage()
        {
            InitializeComponent();
            Title = AppResources.REGISTERED_INSTANCES_TITLE;
        }

        /// <summary>
        /// Casts BindingContext to RegisteredInstancesPageViewModel, so any other binding context
        /// throws here.
        /// </summary>
        public void OnDelete(Object sender, License licence)
        {
            ((ViewModels.RegisteredInstancesPageViewModel)BindingContext).TokenSelectedCommand.Execute(licence);
        }

        public void OnReset(Object sender, License licence)
        {
            ((ViewModels.RegisteredInstancesPageViewModel)BindingContext).ResetCommand.Execute(licence);
        }

        void OnItemTapped(object sender, ItemTappedEventArgs args)
        {
            License licence = (License)args.Item;
            var options = new List<ActionSheetOption>()
                {
                    new ActionSheetOption(AppResources.MENU_OPTION_DELETE_TOKEN, () => OnDelete(sender, licence))
                };
            // The lambdas capture this tapped licence, so each option acts on the row that opened
            // the sheet.
            if (licence is FastAuthLicense) options.Add(new ActionSheetOption(AppResources.MENU_OPTION_FCM_TOKEN_RESET, () => OnReset(sender, licence)));
            
            var actionConfig = new ActionSheetConfig();
            actionConfig.Options = options;
            actionConfig.Cancel = new ActionSheetOption("Cancel", () => { } );

            // The sheet does not block, so SelectedItem is cleared straight after it opens.
            UserDialogs.Instance.ActionSheet(actionConfig);
            ((ListView)sender).SelectedItem = null;
        }
    }
}
