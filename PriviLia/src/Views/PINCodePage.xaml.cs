/*
 * Shows a page without a navigation bar, whose back button asks a platform ICloseApp service to
 * exit the app.
 */
using Prism;
using Prism.Ioc;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.Views
{
    public partial class PINCodePage : ContentPage
    {
        public PINCodePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override bool OnBackButtonPressed()
        {
            var closeApp = DependencyService.Get<ICloseApp>();
            // This is skipped when no platform registers ICloseApp.
            closeApp?.Exit();
            return base.OnBackButtonPressed();
        }
    }
}
