using AndroidX.Core.App;
using PriviLia.Services;

namespace PriviLia.Droid.Services
{
    public class NotificationHandlerImplementation_Droid : INotificationHandler
    {
        /// <summary>
        /// Removes every notification the app has posted.
        /// </summary>
        public void ClearNotifications()
        {
            NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();
        }
    }
}
