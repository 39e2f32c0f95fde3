// Stands in for Mono.Android's Android.Manifest.Permission names, Android.Runtime and
// Android.Widget (imported by MainActivity), and AndroidX.Core's ActivityCompat: a permission
// request is answered from the device settings (DEVICE_PERMISSION: Granted, the default, or
// Denied) by calling the activity's OnRequestPermissionsResult later on the main thread, as the
// system's permission dialog does. A permission the manifest does not declare is always denied.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessMockLocation = "android.permission.ACCESS_MOCK_LOCATION";
            public const string AccessLocationExtraCommands = "android.permission.ACCESS_LOCATION_EXTRA_COMMANDS";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Runtime
{
    /// <summary>Marks a parameter whose int values the binding exposes as an enum.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>On a device this copies the app's resource ids into its libraries' Resource
        /// classes; the app's libraries here carry no Android resources, so there is nothing to copy.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        // Once granted a permission stays granted, until the settings say Denied (revoked).
        static readonly HashSet<string> granted = new HashSet<string>();

        static bool Allowed => !string.Equals(Environment.GetEnvironmentVariable("DEVICE_PERMISSION")?.Trim(),
            "Denied", StringComparison.OrdinalIgnoreCase);

        public static Permission CheckSelfPermission(Android.Content.Context context, string permission)
        {
            lock (granted) return Allowed && granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        /// <summary>The system shows a rationale only after a denial the user may revisit; its
        /// dialog never offers one here.</summary>
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission) => false;

        /// <summary>Asks the user (the device settings) and delivers the answer to
        /// activity.OnRequestPermissionsResult on the main thread, after this call returns.</summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
            var perms = (string[])permissions.Clone();
            global::Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                var declared = AppManifest.Load().Permissions;
                bool allow = Allowed;
                var results = perms.Select(p => allow && declared.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
                lock (granted)
                    for (int i = 0; i < perms.Length; i++)
                        if (results[i] == Permission.Granted) granted.Add(perms[i]);
                activity.OnRequestPermissionsResult(requestCode, perms, results);
            });
        }
    }
}
