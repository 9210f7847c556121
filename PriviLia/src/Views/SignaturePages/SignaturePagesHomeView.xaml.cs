/*
 * Code-behind for another content page that only loads its compiled XAML markup on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views.SignaturePages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePagesHomeView : ContentPage
    {
        public SignaturePagesHomeView()
        {
            InitializeComponent();
        }
    }
}
