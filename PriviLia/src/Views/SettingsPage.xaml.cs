/*
 * Compiled XAML settings page that builds its controls, then sets a localized title.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            // Title follows AppResources.Culture; a missing key gives a null title.
            Title = AppResources.ResourceManager.GetString("SETTINGS_TITLE", AppResources.Culture);
        }
    }
}
