// Stand-in for BarcodeScanner.Mobile's core (not served): the barcode formats the camera view looks for.
using System;
using System.Collections.Generic;
using ZXing;

namespace BarcodeScanner.Mobile.Core
{
    [Flags]
    public enum BarcodeFormats
    {
        QRCode = 1
    }

    public static class Methods
    {
        /// <summary>The ZXing.Net formats decoded by every camera view; empty means all.</summary>
        internal static List<BarcodeFormat> SupportedFormats { get; } = new List<BarcodeFormat>();

        public static void SetSupportBarcodeFormat(BarcodeFormats formats)
        {
            SupportedFormats.Clear();
            if (formats.HasFlag(BarcodeFormats.QRCode))
            {
                SupportedFormats.Add(BarcodeFormat.QR_CODE);
            }
        }
    }
}

namespace BarcodeScanner.Mobile
{
    public class BarcodeResult
    {
        public string DisplayValue { get; set; }
    }
}
