// Stand-in for Plugin.Permissions: runtime permissions of the stand-in device, asked through the
// current activity, whose OnRequestPermissionsResult hands the answer back here.
using System.Threading.Tasks;
using Android;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Plugin.CurrentActivity;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    /// <summary>
    /// Only Denied and Granted exist in this stub, while the library's PermissionStatus also has
    /// Unknown, Disabled and Restricted, so a check here never reports Unknown.
    /// </summary>
    public enum PermissionStatus
    {
        Denied,
        Granted,
    }
}

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
        protected BasePermission(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public sealed class CameraPermission : BasePermission
    {
        public CameraPermission() : base(Manifest.Permission.Camera)
        {
        }
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }

    public sealed class PermissionsImplementation
    {
        const int RequestCode = 25;
        TaskCompletionSource<bool> request;

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(Status(new T().Name));

        public async Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
        {
            var name = new T().Name;
            if (Status(name) == PermissionStatus.Granted) return PermissionStatus.Granted;
            request = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ActivityCompat.RequestPermissions(CrossCurrentActivity.Current.Activity, new[] { name }, RequestCode);
            await request.Task;
            return Status(name);
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requestCode == RequestCode) request?.TrySetResult(true);
        }

        static PermissionStatus Status(string name) =>
            ContextCompat.CheckSelfPermission(CrossCurrentActivity.Current.Activity, name) == Permission.Granted ? PermissionStatus.Granted : PermissionStatus.Denied;
    }
}
