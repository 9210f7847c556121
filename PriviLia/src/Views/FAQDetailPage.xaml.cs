/*
 * Code-behind for a Xamarin.Forms page that loads its compiled XAML, then sets the title from app
 * resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
        public partial class FAQDetailPage : ContentPage
    {
        public FAQDetailPage()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, so this overrides any Title the XAML sets.
            Title = AppResources.FAQ_TITLE;
        }
    }
}
