/*
 * Code-behind for a Xamarin.Forms page whose layout is defined in XAML.
 */
namespace PriviLia.Views.SignaturePages
{
    public partial class AllowAccessPage : Xamarin.Forms.ContentPage
    {
        public AllowAccessPage()
        {
            // Builds the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
