// Test helper: QR codes as the tests hold them in front of the device's camera (24-bit BMP files).
using System.IO;
using ZXing;
using ZXing.QrCode;

namespace PriviLia.Tests
{
    public static class QrCodes
    {
        public static string Write(string text)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 300, Height = 300, Margin = 2 }
            };
            var pixels = writer.Write(text);
            var path = Path.Combine(Paths.NewFolder(), "code.bmp");
            // BMP rows are padded to a multiple of four bytes, and size adds the 54 header bytes
            // (14 file plus 40 info); for the 300-pixel width a row is 900 bytes, already aligned,
            // so size = 54 + 900 × 300 = 270054.
            int stride = (pixels.Width * 3 + 3) & ~3, size = 54 + stride * pixels.Height;
            using var file = new BinaryWriter(File.Create(path));
            file.Write((byte)'B'); file.Write((byte)'M'); file.Write(size); file.Write(0); file.Write(54);
            // A positive height here means the rows that follow are stored bottom-up.
            file.Write(40); file.Write(pixels.Width); file.Write(pixels.Height); file.Write((short)1); file.Write((short)24);
            file.Write(0); file.Write(stride * pixels.Height); file.Write(2835); file.Write(2835); file.Write(0); file.Write(0);
            // Walks rows from last to first to match that bottom-up order.
            for (var y = pixels.Height - 1; y >= 0; y--)
            {
                for (var x = 0; x < pixels.Width; x++)
                {
                    // Source pixels take four bytes each; only the first three are written and the
                    // fourth is dropped.
                    var i = (y * pixels.Width + x) * 4;
                    file.Write(pixels.Pixels[i]); file.Write(pixels.Pixels[i + 1]); file.Write(pixels.Pixels[i + 2]);
                }
                for (var pad = pixels.Width * 3; pad < stride; pad++) file.Write((byte)0);
            }
            return path;
        }
    }
}
