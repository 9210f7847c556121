/*
 * Routes each incoming push message either straight into the running app or into a system
 * notification. OnMessageReceived copies the message data into a dictionary and then checks the
 * App instance's isRunningForeground flag. In the foreground it picks a MessagingCenter message
 * name from the purpose key and sends the data, with the main page as sender, on the UI thread.
 * Otherwise SendNotification builds an intent back to MainActivity that carries the data and posts
 * a notification with that intent.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Firebase.Messaging;
using Xamarin.Forms;

namespace PriviLia.Droid
{
    /// <summary>
    /// Receives the push messages. In the foreground the app is told at once; otherwise a
    /// notification is posted whose intent carries the message data as extras, which
    /// MainActivity.OnCreate hands on when the notification is opened.
    /// </summary>
    [Service(Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseNotificationService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            // This copy is the one object passed on: either as the MessagingCenter argument, or
            // turned into intent extras and read for the title and body.
            var data = new Dictionary<string, string>(message.Data);
            if (Xamarin.Forms.Application.Current is App app && app.isRunningForeground)
            {
                // Only a purpose of exactly GENERAL_NOTIFICATION selects
                // GeneralNotificationReceived; a missing or different purpose gives
                // NotificationReceived.
                var name = data.TryGetValue("purpose", out var purpose) && purpose == "GENERAL_NOTIFICATION" ? "GeneralNotificationReceived" : "NotificationReceived";
                // Firebase calls OnMessageReceived off the main thread, so the send is moved onto
                // it before subscribers run.
                Device.BeginInvokeOnMainThread(() => MessagingCenter.Send<Page, Dictionary<string, string>>(app.MainPage, name, data));
            }
            else
            {
                SendNotification(data);
            }
        }

        private void SendNotification(Dictionary<string, string> data)
        {
            var intent = new Intent(this, typeof(MainActivity));
            // NewTask is needed to start an activity from a service context, and ClearTask makes
            // the opened notification replace any task of the app that is already open.
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            foreach (var item in data)
                intent.PutExtra(item.Key, item.Value);
            // Every notification uses the same request code and the same notification id, so a
            // newer message replaces the notification already shown instead of stacking.
            var pendingIntent = PendingIntent.GetActivity(this, MainActivity.NOTIFICATION_ID, intent, PendingIntentFlags.OneShot | PendingIntentFlags.Immutable);

            // A missing title or body key leaves null, which gives a notification without that
            // line.
            data.TryGetValue("notification-title", out var title);
            data.TryGetValue("notification-body", out var body);
            var notification = new NotificationCompat.Builder(this, MainActivity.CHANNEL_ID)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetContentTitle(title)
                .SetContentText(body)
                .SetAutoCancel(true)
                .SetContentIntent(pendingIntent)
                .Build();
            NotificationManagerCompat.From(this).Notify(MainActivity.NOTIFICATION_ID, notification);
        }
    }
}
