using Android.StandIn;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;

namespace PriviLia.Views
{
    /// <summary>
    /// The barcode picker of ScanditScannerPage: while scanning, each image held in front of the
    /// camera is decoded and a QR code found in it is handed to the delegate on the main thread.
    /// </summary>
    public class PickerView : View
    {
        static readonly MobileBarcodeScanningOptions Options = new MobileBarcodeScanningOptions { PossibleFormats = { BarcodeFormat.QR_CODE } };

        public IScannerDelegate Delegate { get; set; }

        public void StartScanning()
        {
            DeviceScreen.CameraImage -= OnCameraImage;
            DeviceScreen.CameraImage += OnCameraImage;
        }

        public void PauseScanning()
        {
            DeviceScreen.CameraImage -= OnCameraImage;
        }

        void OnCameraImage(string imageFile)
        {
            var result = CameraImageDecoder.Decode(imageFile, Options);
            if (result != null && Delegate != null)
            {
                Device.BeginInvokeOnMainThread(async () => await Delegate.DidScanAsync("QR", result.Text));
            }
        }
    }
}
