using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Java.Interop;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.Droid.Services
{
    /// <summary>
    /// Face login is always reported unavailable; callers should check GetAvailability before calling
    /// Authenticate.
    /// </summary>
    public class FaceAuthImplementation_Droid : IFaceAuth
    {
        public void Authenticate(System.Action successAction, System.Action denyAction)
        {
            // Always throws, so successAction and denyAction are never invoked.
            throw new System.NotSupportedException();
        }

        public bool GetAvailability()
        {
            return false;
        }
    }
}
