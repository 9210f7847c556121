/*
 * A popup page that only loads its layout from the paired XAML when constructed.
 */
namespace PriviLia.Views.SignaturePages {
    public partial class AllowAccessPopUpPage : Rg.Plugins.Popup.Pages.PopupPage {
        public AllowAccessPopUpPage() {
            this.InitializeComponent();
        }
    }
}
