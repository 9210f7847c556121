/*
 * Routes each message kind to one of two Android displays: the five alert methods differ only in
 * the toast length they pass to ShowToast, while NativeAlertAsync builds a dialog whose single
 * button just dismisses it.
 */
using Android.App;
using Android.Widget;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.Droid.Services
{
    /// <summary>
    /// Toasts for the short messages and a native alert for NativeAlertAsync. Each is shown on the
    /// main thread, so callers may be on any thread.
    /// </summary>
    public class Message_Droid : IMessage
    {
        public void LongAlert(string message)
        {
            ShowToast(message, ToastLength.Long);
        }

        public void ShortAlert(string message)
        {
            ShowToast(message, ToastLength.Short);
        }

        public void SuccessAlert(string message)
        {
            ShowToast(message, ToastLength.Short);
        }

        public void ChallengeAlert(string message)
        {
            ShowToast(message, ToastLength.Long);
        }

        public void CancelationAlert(string message)
        {
            ShowToast(message, ToastLength.Short);
        }

        /// <summary>
        /// Returns before the dialog appears, and nothing reports when OK is pressed.
        /// </summary>
        public void NativeAlertAsync(string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // A dialog needs an activity window, hence Forms.Context rather than the
                // application context used for toasts.
                new AlertDialog.Builder(Forms.Context)
                    .SetMessage(message)
                    .SetPositiveButton("OK", (sender, args) => { })
                    .Show();
            });
        }

        private static void ShowToast(string message, ToastLength length)
        {
            Device.BeginInvokeOnMainThread(() => Toast.MakeText(Android.App.Application.Context, message, length).Show());
        }
    }
}
