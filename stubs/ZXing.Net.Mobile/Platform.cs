// Stand-in for ZXing.Net.Mobile.Forms' Android platform (not served): nothing to set up without a camera renderer.
namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}
