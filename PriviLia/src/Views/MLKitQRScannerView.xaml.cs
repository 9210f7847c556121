/*
 * Takes barcode detections from a camera view, joins the display values of every detected code
 * into one string and hands it to the injected scanner delegate as a "QR" result on the main
 * thread, showing an error alert if the delegate throws.
 */
using System;
using BarcodeScanner.Mobile.Core;
using BarcodeScanner.Mobile.XamarinForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MLKitQRScannerView : ContentPage
    {
        public string ReadQRLabelText;
        public IScannerDelegate scanDelegate;
        public string result;

        public MLKitQRScannerView(IScannerDelegate scanDelegate)
        {
            InitializeComponent();
            this.scanDelegate = scanDelegate;
        }

        public async void CameraView_OnDetected(object sender, OnDetectedEventArg e)
        {
            var list = e.BarcodeResults;
            string result = string.Empty;

            // Values are concatenated without a separator, so codes "A" and "B" yield "AB"; an
            // empty list still reports an empty string.
            for (int i = 0; i < list.Count; i++)
            {
                result += list[i].DisplayValue;
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await scanDelegate.DidScanAsync("QR", result);
                }
                catch (Exception ex)
                {
                    // The exception's message is shown to the user instead of being rethrown.
                    await Application.Current.MainPage.DisplayAlert(AppResources.ERROR_TITLE, ex.Message, AppResources.MSG_OK);
                }
            });
        }
    }
}
