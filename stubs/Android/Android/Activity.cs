// Stands in for Mono.Android's Android.App (Activity, ActivityAttribute) and Android.OS (Bundle,
// Build.VERSION): the activity that the launcher creates and whose permission results the device
// settings answer. The device says it runs Android 11 (API 30).
using System;

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes { R = 30 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
        public Activity()
        {
            // The app's package is the assembly that holds its activities: its AndroidManifest.xml
            // is looked for beside it.
            Android.Content.PM.AppManifest.NoteAppAssembly(GetType().Assembly);
        }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    /// <summary>The [Activity] of the manifest; the launcher starts the one with MainLauncher.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}
