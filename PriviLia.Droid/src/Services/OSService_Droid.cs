using System.IO;
using System.Linq;
using Android.OS;
using PriviLia.Services;

namespace PriviLia.Droid.Services
{
    public class OSService_Droid : IOSService
    {
        private static readonly string[] SuPaths =
        {
            "/system/app/Superuser.apk", "/sbin/su", "/system/bin/su", "/system/xbin/su", "/data/local/xbin/su",
            "/data/local/bin/su", "/system/sd/xbin/su", "/system/bin/failsafe/su", "/data/local/su", "/su/bin/su"
        };

        /// <summary>
        /// Rooted when the system was built with test keys or an su binary is in one of its usual
        /// places.
        /// </summary>
        public bool IsRooted()
        {
            return (Build.Tags != null && Build.Tags.Contains("test-keys")) || SuPaths.Any(File.Exists);
        }
    }
}
