// Stand-in for AndroidX Core, Google Play services and Firebase Cloud Messaging: permissions,
// notifications and push tokens of the stand-in device.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.StandIn;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            AndroidDevice.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            AndroidDevice.RequestPermissions(activity, permissions, requestCode);
    }

    public static class NotificationCompat
    {
        public sealed class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            /// <summary>
            /// The icon is ignored in this stub, unlike AndroidX, which sets it as the
            /// notification's small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Notification Build() => notification;
        }
    }

    public sealed class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public void Notify(int id, Notification notification) => AndroidDevice.Notify(null, id, notification);

        public void CancelAll() => AndroidDevice.CancelNotification(null, null);
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public sealed class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>
        /// This always reports Success in this stub, whereas Google Play services reports the
        /// device's actual status.
        /// </summary>
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

        /// <summary>
        /// This is always false in this stub, whereas Google Play services returns true for errors
        /// the user can resolve.
        /// </summary>
        public bool IsUserResolvableError(int errorCode) => false;

        public string GetErrorString(int errorCode) => "Google Play services error " + errorCode;
    }
}

namespace Firebase.Messaging
{
    public sealed class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }
    }

    /// <summary>The device hands push messages and new tokens to the app's service deriving from this.</summary>
    public abstract class FirebaseMessagingService : Service
    {
        public sealed override Android.OS.IBinder OnBind(Intent intent) => null;

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace Firebase.Iid
{
    /// <summary>Push tokens of the device, one per sender id (authorized entity), kept in its data folder.</summary>
    public sealed class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>Blocks like the real call; not for the main thread.</summary>
        public string GetToken(string authorizedEntity, string scope) => AndroidDevice.GetPushToken(authorizedEntity);

        public void DeleteToken(string authorizedEntity, string scope) => AndroidDevice.DeletePushToken(authorizedEntity);
    }
}
