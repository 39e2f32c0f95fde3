/*
 * Returns the installed package's version name, looked up by the current package name through the
 * package manager of the Forms context.
 */
using Android.Content.PM;

using Xamarin.Forms;

using Android.App;

[assembly: Dependency(typeof(ClockIn.Droid.DeviceInfo))]

namespace ClockIn.Droid
{

    public class DeviceInfo : DeviceInterFace
    {

        public string GetAppVersion() {
            Android.Content.Context context = Forms.Context;
            PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            return info.VersionName;
        }
    }
}
