/*
 * Builds the registration page from its XAML and gives it a localized title.
 */
using Xamarin.Forms;

namespace PriviLia.Views
{
    public partial class RegistrationPage : ContentPage
    {
        public RegistrationPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so it replaces any title set in XAML.
            this.Title = AppResources.REGISTER_TITLE;
        }
    }
}
