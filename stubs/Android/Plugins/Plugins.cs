// Stands in for Plugin.CurrentActivity (the app's current activity), Plugin.Permissions' result
// hand-off (PermissionsImplementation, which completes Plugin.Media's camera request), and
// Xamarin.Forms.Maps on Android (Position, FormsMaps.Init).
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
        void Init(Activity activity, Android.OS.Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new Impl();

        sealed class Impl : ICurrentActivity
        {
            public Activity Activity { get; set; }
            public void Init(Activity activity, Android.OS.Bundle bundle) => Activity = activity;
        }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        const int RequestCode = 7; // not one of MainActivity's (0) nor Essentials' (from 1000)
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        TaskCompletionSource<bool> pending;

        /// <summary>Completes the plug-in's own request (RequestCode): true when all were granted.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requestCode != RequestCode) return;
            var tcs = pending;
            pending = null;
            tcs?.TrySetResult(grantResults.Length > 0 && grantResults.All(r => r == Permission.Granted));
        }

        /// <summary>Asks for the permissions not yet held, through the current activity.</summary>
        internal Task<bool> RequestAsync(params string[] permissions)
        {
            var activity = CurrentActivity.CrossCurrentActivity.Current.Activity
                ?? throw new InvalidOperationException("Plugin.CurrentActivity has no current activity");
            var missing = permissions.Where(p => AndroidX.Core.App.ActivityCompat.CheckSelfPermission(activity, p) != Permission.Granted).ToArray();
            if (missing.Length == 0) return Task.FromResult(true);
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending?.TrySetResult(false);
            pending = tcs;
            AndroidX.Core.App.ActivityCompat.RequestPermissions(activity, missing, RequestCode);
            return tcs.Task;
        }
    }
}

namespace Xamarin.Forms.Maps
{
    /// <summary>The app only declares a field of this type.</summary>
    public struct Position
    {
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        /// <summary>On a device this sets up the map views for the activity; the app shows no map,
        /// so only the activity is needed.</summary>
        public static void Init(Activity activity, Android.OS.Bundle bundle)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
        }
    }
}
