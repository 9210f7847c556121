/*
 * Shows a titled page whose list items, when tapped, have their code copied to the clipboard,
 * followed by a short vibration and clearing of the list selection.
 */
using System;
using System.Threading.Tasks;
using PriviLia.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviLia.UIComponents;

namespace PriviLia.Views
{
    public partial class RegisteredDevicesPage : ContentPage
    {
        public RegisteredDevicesPage()
        {
            InitializeComponent();
            Title = AppResources.REGISTERED_TOKENS_TITLE;
        }
        void OnItemTapped(System.Object sender, Xamarin.Forms.ItemTappedEventArgs args)
        {
            // Starts the copy without awaiting it, so the handler returns while the clipboard
            // write continues.
            OnItemTappedAsync(sender, args);
        }

        async Task OnItemTappedAsync(System.Object sender, Xamarin.Forms.ItemTappedEventArgs args)
        {
            // Reads the list's selection instead of args.Item, expecting a TOTPLicense.
            var license = ((sender as ListView).SelectedItem as FastAuthSDK.Models.TOTPLicense);
            await Clipboard.SetTextAsync(license.Code);
            Vibration.Vibrate(TimeSpan.FromSeconds(.2));
            (sender as ListView).SelectedItem = null;
        }
    }
}
