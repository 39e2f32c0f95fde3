using Android.Content.PM;

using Xamarin.Forms;
//CALib
using DeviceInterFace = ClockIn.DeviceInterFace;

using Android.App;

[assembly: Dependency(typeof(ClockIn.Droid.DeviceInfo))]

namespace ClockIn.Droid
{

    public class DeviceInfo : DeviceInterFace
    {

        /// <summary>
        /// Returns the manifest versionName. Forms.Init must have run so that Forms.Context is set.
        /// </summary>
        public string GetAppVersion() {
            Android.Content.Context Context = Forms.Context;
            PackageInfo info;
            info = Context.PackageManager.GetPackageInfo(Context.PackageName, 0);
            return info.VersionName;
        }
    }
}
