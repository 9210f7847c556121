// Stand-in for ZXing.Net.Mobile.Forms (not served): the scanner page, decoding what the device's camera is shown while it is on screen.
using Android.StandIn;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        readonly MobileBarcodeScanningOptions options;

        public ZXingScannerPage(MobileBarcodeScanningOptions options, View customOverlay)
        {
            this.options = options;
            Content = customOverlay;
        }

        public event ScanResultDelegate OnScanResult;

        /// <summary>Results are raised only while this is true; it follows the page appearing and disappearing.</summary>
        public bool IsScanning { get; set; }

        /// <summary>The device's camera image is always in focus.</summary>
        public void AutoFocus()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
            DeviceScreen.CameraImage += OnCameraImage;
        }

        protected override void OnDisappearing()
        {
            DeviceScreen.CameraImage -= OnCameraImage;
            IsScanning = false;
            base.OnDisappearing();
        }

        void OnCameraImage(string imageFile)
        {
            if (!IsScanning)
            {
                return;
            }
            var result = CameraImageDecoder.Decode(imageFile, options);
            if (result != null)
            {
                OnScanResult?.Invoke(result);
            }
        }
    }
}
