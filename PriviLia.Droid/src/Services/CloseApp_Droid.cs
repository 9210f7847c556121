using Android.App;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.Droid.Services
{
    public class CloseApp_Droid : ICloseApp
    {
        /// <summary>
        /// Finishes the activity and every activity below it in the task, which closes the app.
        /// </summary>
        public void Exit()
        {
            (Forms.Context as Activity)?.FinishAffinity();
        }
    }
}
