/*
 * Code-behind for a Xamarin.Forms page whose layout is XAML compiled at build time.
 */
using MagicGradients;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views.SignaturePages
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class AllowTransactionPage : ContentPage
    {
        public AllowTransactionPage ()
        {
            // Builds the XAML-declared controls; named elements stay null until this runs.
            InitializeComponent ();
        }
    }
}
