// Stand-in for ZXing.Net.Mobile (not served): the scanning options and the decoding of a camera image with ZXing.Net.
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool TryHarder { get; set; }
        public bool AutoRotate { get; set; }
        public bool TryInverted { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; } = new List<BarcodeFormat>();
    }

    /// <summary>Decodes the image file the user holds in front of the device's camera.</summary>
    public static class CameraImageDecoder
    {
        /// <summary>The code in the image, or null when none of the options' formats is found.</summary>
        public static Result Decode(string imageFile, MobileBarcodeScanningOptions options)
        {
            ImageResult image;
            using (var stream = File.OpenRead(imageFile))
            {
                image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            }
            var reader = new BarcodeReaderGeneric { AutoRotate = options.AutoRotate };
            reader.Options.TryHarder = options.TryHarder;
            reader.Options.TryInverted = options.TryInverted;
            if (options.PossibleFormats.Count > 0)
            {
                reader.Options.PossibleFormats = options.PossibleFormats;
            }
            return reader.Decode(image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
        }
    }
}
