/*
 * Sets up the About page with a resource title, a tappable link label and iOS safe-area layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();

            Title = AppResources.ABOUT_TITLE;   // No se hace bien con la propeidad en VM. se hace aqui

            TapGestureRecognizer openURLTap = new TapGestureRecognizer();
            openURLTap.Tapped += (s, e) =>
            {
                // The sender is URLLabel, the only element given this recognizer, and its text
                // must be an absolute URI or the Uri constructor throws.
                Device.OpenUri(new System.Uri(((Label)s).Text));
            };
            URLLabel.GestureRecognizers.Add(openURLTap);

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }
    }
}
