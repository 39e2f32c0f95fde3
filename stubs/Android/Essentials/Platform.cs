// Stands in for Xamarin.Essentials' Platform, DeviceInfo.Platform (Android), Connectivity and
// Permissions on Android. Platform.Init keeps the current activity. Connectivity answers from the
// device setting DEVICE_NETWORK (Internet, the default, or None). A permission is Unknown until
// requested, then Granted or Denied; a request goes through ActivityCompat.RequestPermissions and
// completes when the activity forwards its result to Platform.OnRequestPermissionsResult.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using AndroidX.Core.App;
using AManifest = Android.Manifest;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        static int nextCode = 1000;
        static readonly Dictionary<int, TaskCompletionSource<Permission[]>> pending = new Dictionary<int, TaskCompletionSource<Permission[]>>();

        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Android.OS.Bundle bundle) => CurrentActivity = activity;

        /// <summary>Completes the pending request with this code, if it is one of Essentials'.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<Permission[]> tcs;
            lock (pending)
                if (!pending.TryGetValue(requestCode, out tcs) || !pending.Remove(requestCode)) return;
            tcs.TrySetResult(grantResults);
        }

        internal static Task<Permission[]> RequestPermissions(string[] permissions)
        {
            var activity = CurrentActivity ?? throw new InvalidOperationException("no activity");
            var tcs = new TaskCompletionSource<Permission[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            int code;
            lock (pending) pending[code = nextCode++] = tcs;
            ActivityCompat.RequestPermissions(activity, permissions, code);
            return tcs.Task;
        }
    }

    /// <summary>
    /// This stub has only Android and iOS. The Xamarin.Essentials struct also offers Unknown, UWP,
    /// Tizen and other platforms, plus a public Create method.
    /// </summary>
    public struct DevicePlatform
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public override bool Equals(object obj) => obj is DevicePlatform p && p.name == name;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(DevicePlatform a, DevicePlatform b) => a.name == b.name;
        public static bool operator !=(DevicePlatform a, DevicePlatform b) => a.name != b.name;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    /// <summary>
    /// This stub has only None and Internet. Xamarin.Essentials' NetworkAccess also has Unknown,
    /// Local and ConstrainedInternet, so a DEVICE_NETWORK naming one of those falls back to
    /// Internet here.
    /// </summary>
    public enum NetworkAccess { None, Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Enum.TryParse(Environment.GetEnvironmentVariable("DEVICE_NETWORK")?.Trim(), true, out NetworkAccess a) ? a : NetworkAccess.Internet;
    }

    /// <summary>
    /// Xamarin.Essentials' PermissionStatus also has Disabled and Restricted, which this stub never
    /// reports.
    /// </summary>
    public enum PermissionStatus { Unknown, Denied, Granted }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => new T().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => new T().RequestAsync();

        public static bool ShouldShowRationale<T>() where T : BasePermission, new() =>
            new T() is BasePlatformPermission p && Platform.CurrentActivity != null &&
            p.RequiredPermissions.Any(x => ActivityCompat.ShouldShowRequestPermissionRationale(Platform.CurrentActivity, x));

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();
            public abstract Task<PermissionStatus> RequestAsync();
        }

        public abstract class BasePlatformPermission : BasePermission
        {
            static readonly HashSet<string> asked = new HashSet<string>(); // requested at least once

            public virtual string[] RequiredPermissions => new string[0];

            public override Task<PermissionStatus> CheckStatusAsync()
            {
                if (RequiredPermissions.All(p => ActivityCompat.CheckSelfPermission(Platform.CurrentActivity, p) == Permission.Granted))
                    return Task.FromResult(PermissionStatus.Granted);
                lock (asked)
                    return Task.FromResult(RequiredPermissions.Any(asked.Contains) ? PermissionStatus.Denied : PermissionStatus.Unknown);
            }

            public override async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted)
                    return PermissionStatus.Granted;
                var results = await Platform.RequestPermissions(RequiredPermissions);
                lock (asked) asked.UnionWith(RequiredPermissions);
                return results.Length > 0 && results.All(r => r == Permission.Granted) ? PermissionStatus.Granted : PermissionStatus.Denied;
            }
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override string[] RequiredPermissions => new[] { AManifest.Permission.AccessCoarseLocation, AManifest.Permission.AccessFineLocation };
        }
    }
}
