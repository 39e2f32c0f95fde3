/*
 * Starts the app: OnCreate initializes the activity plugins, Essentials, Forms, Maps and dialogs
 * before LoadApplication, and keeps the activity in a static field for code that needs an Android
 * context. Permission results go to Plugin.Permissions and, on Android 6.0 (API 23) and later, to
 * Essentials and the base class before location may be requested again.
 */
using Acr.UserDialogs;

using Android;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Content.PM;
using Android.Content;
using Android.Runtime;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;

using Plugin.Permissions;
using Plugin.CurrentActivity;
using AndroidX.Core.App;


namespace ClockIn.Droid
{
    [Activity(Label = "MainActivity"
        , MainLauncher = true
        , Icon = "@drawable/icon"
        , Theme = "@style/MyTheme"
        , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate and read by GetWebServiceData.GetSSID for its application context; null
        /// before the first OnCreate.
        /// </summary>
        public static FormsAppCompatActivity currentActivity;
        const string permission = Manifest.Permission.AccessFineLocation;

        /// <summary>
        /// Forms.Init must run before LoadApplication builds the ClockIn app; the other plugins are
        /// initialized first so their services are ready when its pages load.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            CrossCurrentActivity.Current.Init(this, bundle);

            base.OnCreate(bundle);
            currentActivity = this;

            Xamarin.Essentials.Platform.Init(this, bundle);
            CrossCurrentActivity.Current.Activity = this;

            global::Xamarin.Forms.Forms.Init(this, bundle);
            Xamarin.FormsMaps.Init(this, bundle);

            UserDialogs.Init(this);
            LoadApplication(new ClockIn());
        }

        //2017/12/20: 全部統一寫在MainActivity
        readonly string[] PermissionsLocation = { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation };
        readonly string[] PermissionsGroupLocation = { Manifest.Permission.Camera, Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessMockLocation, Manifest.Permission.AccessFineLocation, Manifest.Permission.AccessLocationExtraCommands, Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };

        /// <summary>
        /// Request code checked in OnRequestPermissionsResult; the repeated request reuses it, so a
        /// further denial runs the same check again.
        /// </summary>
        const int RequestLocationId = 0;
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Below API 23 permissions are granted at install time, so only Plugin.Permissions
            // gets the result and the rest is skipped.
            if ((int)Build.VERSION.SdkInt < 23)
            {
                return;
            }

            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // If location was denied but Android still allows a rationale, coarse and fine
            // location are requested again. Only the first result and the fine location permission
            // are checked; a cancelled request brings no result and asks nothing again.
            if (requestCode == RequestLocationId)
            {
                if (grantResults.Length > 0 && (grantResults[0] != Android.Content.PM.Permission.Granted))
                {   //Permission Not GRANTED
                    // Should we show an explanation?
                    if (ActivityCompat.ShouldShowRequestPermissionRationale(this, permission))
                    {
                        ActivityCompat.RequestPermissions(this, PermissionsLocation, RequestLocationId);
                    }
                }
            }
        }
    }
}
