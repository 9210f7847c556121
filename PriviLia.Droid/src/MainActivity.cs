/*
 * Android entry activity that starts the Xamarin.Forms and Prism app, turns the launch intent's
 * notification extras into messages, and passes lifecycle and authentication callbacks on to
 * shared code. OnCreate runs the plugin Init calls, then Forms.Init, and only then LoadApplication
 * with AndroidInitializer's registrations, so the main page exists before any MessagingCenter
 * send. Lifecycle events, notification openings and activity results are all sent with the Prism
 * main page as sender. The two private flags decide whether a resume is reported as a return to
 * the foreground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Prism;
using Prism.Ioc;
using PriviLia;
using PriviLia.Droid.Services;
using PriviLia.Services;
using ZXing.Mobile;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android;
using Xamarin.Forms;

namespace PriviLia.Droid
{
    /// <summary>
    /// SingleTask keeps one instance of this activity, so the custom-scheme and https link filters
    /// below reuse it instead of stacking new copies.
    /// </summary>
    [Activity(
        Label = "Dalrivik Login",
        Icon = "@drawable/icon",
        Theme = "@style/splashscreen",
        MainLauncher = true,
        ScreenOrientation = ScreenOrientation.Portrait,
        LaunchMode = LaunchMode.SingleTask,
        Exported = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
                            DataScheme = "juralogin",
                            DataHost = "juralogin",
                            DataPathPrefix = "/",
                            Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView, },
                AutoVerify = true,
                DataScheme = "https",
                DataHost = "juralogin.page.link",
                DataPathPrefix = "/",
                Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        // Used as the channel id in CreateNotificationChannel; on Android 8 and later a
        // notification can only be shown through a channel that has already been created.
        internal static readonly string CHANNEL_ID = "my_notification_channel";

        internal static readonly int NOTIFICATION_ID = 100;

        // Passed with the notification permission request; the answer comes back through
        // OnRequestPermissionsResult.
        const int REQUEST_CODE_POST_NOTIFICATIONS = 1;
        // Set in OnPause and cleared in OnResume and OnActivityResult, so OnResume can tell a real
        // return from the background from a first start.
        private bool _paused;
        // Set by HandleNotification and cleared on the next resume, so that resume raises no
        // EnteredForeground message.
        private bool _openedFromNotification = false;
        private const string SP_SECURE_STORAGE_MIGRATED_FROM_SAMEERKAPPS_TO_ESSENTIALS = "SECURE_STORAGE_MIGRATED_FROM_SAMEERKAPPS_TO_ESSENTIALS";
        private const string SP_ANDROID_KEYSTORE_MIGRATED = "ANDROID_KEY_STORE_MIGRATED";

        public TaskCompletionSource<bool> UnlockWithPinTaskCompletionSource { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            // These layouts must be set before base.OnCreate, because Forms reads them when it
            // builds the window.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            // Replaces the splash theme named in the Activity attribute before the window is
            // created.
            SetTheme(Resource.Style.MainTheme);

            base.OnCreate(bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);
            Acr.UserDialogs.UserDialogs.Init(this);
            Rg.Plugins.Popup.Popup.Init(this);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Init(this, bundle);
            BarcodeScanner.Mobile.XamarinForms.Droid.RendererInitializer.Init();
            Xamarin.Forms.Forms.Init(this, bundle);

            IsPlayServicesAvailable();
            CreateNotificationChannel();

            LoadApplication(new App(new AndroidInitializer()));

            //If app is openned from notification
            if (Intent.Extras != null)
            {
                // Copies every extra into a dictionary as boxed Java objects; later checks call
                // ToString on them.
                Dictionary<string, object> data = Intent.Extras.KeySet().ToDictionary(key => key, key => (object)Intent.Extras.Get(key));

                // A purpose of GENERAL_NOTIFICATION sends GeneralNotificationOpened; any other
                // purpose, or none, sends NotificationOpened.
                if (data.ContainsKey("purpose") && data["purpose"].ToString().Equals("GENERAL_NOTIFICATION"))
                {
                    HandleNotification("GeneralNotificationOpened", data);
                }
                else
                {
                    HandleNotification("NotificationOpened", data);
                }
            }
            //Requests notifications permission, Android 13
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                // Only asks on API 33 and later, and only while the permission is still denied.
                if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.PostNotifications) != Permission.Granted)
                {
                    ActivityCompat.RequestPermissions(this, new string[] { Manifest.Permission.PostNotifications }, REQUEST_CODE_POST_NOTIFICATIONS);
                }
            }
            // The secure flag blocks screenshots and blanks the app's preview in the recent-apps
            // list.
            Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
        }

        protected override void OnPause()
        {
            base.OnPause();
            MessagingCenter.Send(Prism.PrismApplicationBase.Current.MainPage, "EnteredBackground");
            _paused = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            MessagingCenter.Send(Prism.PrismApplicationBase.Current.MainPage, "Destroy");
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Example: OnPause sets _paused, so the next OnResume sends EnteredForeground unless a
            // notification launch set the other flag. Both flags are then reset, so each resume is
            // judged on its own.
            if (_paused && !_openedFromNotification)
            {
                MessagingCenter.Send(Prism.PrismApplicationBase.Current.MainPage, "EnteredForeground");
            }
            _paused = false;
            _openedFromNotification = false;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // The permissions plugin gets the result first, so any request it is awaiting
            // completes.
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(
            int requestCode,
            Result resultCode,
            Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // The cast only succeeds if DependencyService gives back a LoginService_Droid; any
            // other ILoginService makes it throw.
            var service = (LoginService_Droid)DependencyService.Get<ILoginService>();
            service.OnNativeAuthenticationAsync(requestCode, resultCode, data);
            // Android calls OnActivityResult before OnResume, so clearing the flag here stops the
            // return from the authentication screen being reported as EnteredForeground.
            _paused = false;
        }

        public override void OnUserInteraction()
        {
            // Calls ResetSession on every key, touch or trackball event before Android dispatches
            // it.
            Helpers.Utilities.ResetSession();
            base.OnUserInteraction();
        }
        public override bool OnTouchEvent(MotionEvent e)
        {
            Helpers.Utilities.ResetSession();
            // Returning true marks the touch as consumed.
            return true;
        }

        private void HandleNotification(string message, IDictionary<string, object> notificationData)
        {
            // All three keys must be present; if one is missing, no message is sent and
            // _openedFromNotification stays unchanged.
            string[] filter = { "challenge", "notification-title", "notification-body"};
            if (filter.All(key => notificationData.ContainsKey(key)))
            {
                _openedFromNotification =  true;
                var args = new Dictionary<string, string>
                {
                    { "challenge", notificationData["challenge"].ToString()},
                    { "notification-title", notificationData["notification-title"].ToString()},
                    { "notification-body", notificationData["notification-body"].ToString()},
                    { "authentication-type", "push"}
                };

                if (notificationData.ContainsKey("purpose"))
                {
                    args.Add("purpose", notificationData["purpose"].ToString());
                }
                else
                {
                    // Notifications that carry no purpose are treated as authentication requests.
                    args.Add("purpose", "AUTHENTICATION");
                }

                MessagingCenter.Send(PrismApplicationBase.Current.MainPage, message, args);
            }
        }

        // On any result other than Success, shows a toast with either the system's
        // resolvable-error text or a fixed message, and returns false.
        bool IsPlayServicesAvailable()
        {
            int resultCode = Android.Gms.Common.GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != Android.Gms.Common.ConnectionResult.Success)
            {
                string error;
                if (Android.Gms.Common.GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    error = Android.Gms.Common.GoogleApiAvailability.Instance.GetErrorString(resultCode);
                else
                    error = "This device is not supported";
                Toast.MakeText(this, error, ToastLength.Long).Show();
                return false;
            }
            else
                return true;
        }

        void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26, so older versions skip this step.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }
            NotificationChannel channel = new NotificationChannel(CHANNEL_ID, "FCM Notifications", NotificationImportance.Default)
            {
                Description = "Firebase Cloud Messages appear in this channel"
            };

            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
    }

    /// <summary>
    /// Supplies the Android implementations to Prism's container when App is built. Register
    /// creates a new object each time the interface is resolved. RegisterInstance stores the object
    /// DependencyService returns at that moment, so ILoginService is the same object that
    /// OnActivityResult casts.
    /// </summary>
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry container)
        {
            container.Register<IFirebaseServiceId, FirebaseServiceIdImplementation_Droid>();
            container.Register<ILocalize, Localize_Droid>();
            container.Register<ICloseApp, CloseApp_Droid>();
            container.Register<INotificationHandler, NotificationHandlerImplementation_Droid>();
            container.Register<IMessage, Message_Droid>();
            container.Register<IOSService, OSService_Droid>();
            container.RegisterInstance<ILoginService>(DependencyService.Get<ILoginService>());
            container.RegisterInstance<ISignerService>(DependencyService.Get<ISignerService>());
        }

    }
}
