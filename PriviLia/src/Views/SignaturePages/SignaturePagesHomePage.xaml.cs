/*
 * Code-behind for a content page whose only logic is loading its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views.SignaturePages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePagesHomePage : ContentPage
    {
        public SignaturePagesHomePage()
        {
            InitializeComponent();
        }
    }
}
