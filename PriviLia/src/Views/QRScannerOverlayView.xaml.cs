/*
 * Builds an overlay view whose label shows a localized QR login prompt, read from app resources
 * when the view is constructed.
 */
using BarcodeScanner.Mobile;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRScannerOverlayView : ContentView
    {
        public string ReadQRLabelText = AppResources.ResourceManager.GetString("READ_QR_LOGIN", AppResources.Culture);

        public QRScannerOverlayView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the ReadQRLabel element from the
            // XAML.
            ReadQRLabel.Text = ReadQRLabelText;
        }
    }
}
