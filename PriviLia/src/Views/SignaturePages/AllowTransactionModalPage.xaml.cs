/*
 * Popup page built from its XAML markup that stays open when its background is tapped.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace PriviLia.Views.SignaturePages
{
    public partial class AllowTransactionModalPage : PopupPage
    {
        public AllowTransactionModalPage()
        {
            InitializeComponent();
            // Set after InitializeComponent, so this value overrides any the XAML markup assigns.
            CloseWhenBackgroundIsClicked = false;
        }
    }
}
