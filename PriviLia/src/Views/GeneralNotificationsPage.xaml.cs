/*
 * Code-behind for a Xamarin.Forms page whose layout is declared in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GeneralNotificationsPage : ContentPage
    {
        public GeneralNotificationsPage()
        {
            // Builds the XAML-declared elements, which are unavailable before this call.
            InitializeComponent();
        }
    }
}
