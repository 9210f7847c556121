// Stand-in for BarcodeScanner.Mobile.XamarinForms (ML Kit camera view, not served): decodes what the device's
// camera is shown while the view's page is on screen, with StbImageSharp and ZXing.Net.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Android.StandIn;
using BarcodeScanner.Mobile.Core;
using StbImageSharp;
using Xamarin.Forms;
using ZXing;

namespace BarcodeScanner.Mobile.XamarinForms
{
    public class OnDetectedEventArg : EventArgs
    {
        public List<BarcodeResult> BarcodeResults { get; set; }
    }

    public class CameraView : View
    {
        /// <summary>
        /// TorchOn is stored but never read in this stub, so no light is ever switched on, unlike
        /// the library, which turns the camera's torch on while it is true.
        /// </summary>
        public static readonly BindableProperty TorchOnProperty = BindableProperty.Create(nameof(TorchOn), typeof(bool), typeof(CameraView), false);
        /// <summary>
        /// VibrationOnDetected is never read in this stub, so a detection never vibrates, unlike
        /// the library, which vibrates on a detection while it is true.
        /// </summary>
        public static readonly BindableProperty VibrationOnDetectedProperty = BindableProperty.Create(nameof(VibrationOnDetected), typeof(bool), typeof(CameraView), true);
        /// <summary>
        /// ScanInterval is never read in this stub, so every camera image is decoded, unlike the
        /// library, which waits this many milliseconds between scans.
        /// </summary>
        public static readonly BindableProperty ScanIntervalProperty = BindableProperty.Create(nameof(ScanInterval), typeof(int), typeof(CameraView), 500);

        Page page;

        public bool TorchOn
        {
            get => (bool)GetValue(TorchOnProperty);
            set => SetValue(TorchOnProperty, value);
        }

        public bool VibrationOnDetected
        {
            get => (bool)GetValue(VibrationOnDetectedProperty);
            set => SetValue(VibrationOnDetectedProperty, value);
        }

        public int ScanInterval
        {
            get => (int)GetValue(ScanIntervalProperty);
            set => SetValue(ScanIntervalProperty, value);
        }

        public event EventHandler<OnDetectedEventArg> OnDetected;

        protected override void OnParentSet()
        {
            base.OnParentSet();
            FollowPage();
        }

        /// <summary>Finds the page holding the view (waiting for the topmost ancestor to be placed) and follows its appearing.</summary>
        void FollowPage()
        {
            Element top = this;
            while (top.Parent != null && !(top is Page))
            {
                top = top.Parent;
            }
            var found = top as Page;
            if (found != page)
            {
                if (page != null)
                {
                    page.Appearing -= OnPageAppearing;
                    page.Disappearing -= OnPageDisappearing;
                    DeviceScreen.CameraImage -= OnCameraImage;
                }
                page = found;
                if (page != null)
                {
                    page.Appearing += OnPageAppearing;
                    page.Disappearing += OnPageDisappearing;
                }
            }
            if (page == null && top != this)
            {
                top.PropertyChanged += OnTopPropertyChanged;
            }
        }

        void OnTopPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Parent))
            {
                ((Element)sender).PropertyChanged -= OnTopPropertyChanged;
                FollowPage();
            }
        }

        void OnPageAppearing(object sender, EventArgs e)
        {
            DeviceScreen.CameraImage -= OnCameraImage;
            DeviceScreen.CameraImage += OnCameraImage;
        }

        void OnPageDisappearing(object sender, EventArgs e)
        {
            DeviceScreen.CameraImage -= OnCameraImage;
        }

        void OnCameraImage(string imageFile)
        {
            if (!IsVisible)
            {
                return;
            }
            ImageResult image;
            using (var stream = File.OpenRead(imageFile))
            {
                image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            }
            var reader = new BarcodeReaderGeneric();
            if (Methods.SupportedFormats.Count > 0)
            {
                reader.Options.PossibleFormats = Methods.SupportedFormats;
            }
            var result = reader.Decode(image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
            if (result != null)
            {
                // This stub reports at most one barcode per image and fills only DisplayValue,
                // unlike the library, which can report several barcodes with more fields.
                var results = new List<BarcodeResult> { new BarcodeResult { DisplayValue = result.Text } };
                OnDetected?.Invoke(this, new OnDetectedEventArg { BarcodeResults = results });
            }
        }
    }
}

namespace BarcodeScanner.Mobile.XamarinForms.Droid
{
    public static class RendererInitializer
    {
        /// <summary>No renderer to register: the view decodes without one.</summary>
        public static void Init()
        {
        }
    }
}
