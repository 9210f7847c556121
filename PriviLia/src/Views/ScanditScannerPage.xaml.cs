/*
 * Shows a picker view with a localized QR login prompt, wires a caller-supplied scanner delegate
 * into it, and lets the owner resume or pause scanning.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanditScannerPage : ContentPage
    {
        public ScanditScannerPage(IScannerDelegate onScanDelegate)
        {
            InitializeComponent();

            // The text is read once here, so a later culture change does not update it.
            ReadQRLabel.Text = AppResources.ResourceManager.GetString("READ_QR_LOGIN", AppResources.Culture);

            this.PickerView.Delegate = onScanDelegate;
        }

        public void ResumeScanning()
        {
            this.PickerView.StartScanning();
        }

        public void PauseScanning()
        {
            this.PickerView.PauseScanning();
        }
    }
}
