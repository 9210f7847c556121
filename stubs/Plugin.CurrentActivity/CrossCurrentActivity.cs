// Stand-in for Plugin.CurrentActivity: the activity of the stand-in device that the app gave it.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public sealed class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Activity Activity { get; private set; }

        public void Init(Activity activity, Bundle bundle) => Activity = activity;
    }
}
