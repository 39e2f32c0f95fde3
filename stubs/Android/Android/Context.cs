// Stands in for Mono.Android's Android.Content.Context and Android.Content.PM: the application's
// context, its package as the app's AndroidManifest.xml declares it (found beside the app's
// assembly), and the system services the app asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content
{
    public class Context
    {
        public const string WifiService = "wifi";

        static readonly Context application = new Context();

        public Context ApplicationContext => application;

        public string PackageName => PM.AppManifest.Load().Package;

        public PM.PackageManager PackageManager => new PM.PackageManager();

        /// <summary>The named system service, or null when the device has none by that name.</summary>
        public object GetSystemService(string name) => name == WifiService ? new Android.Net.Wifi.WifiManager() : null;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 1, ScreenSize = 2 }

    /// <summary>The app passes 0: no flags.</summary>
    public enum PackageInfoFlags { }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager
    {
        public class NameNotFoundException : Exception { public NameNotFoundException(string name) : base(name) { } }

        /// <summary>The installed package's info; only the app itself is installed here.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var m = AppManifest.Load();
            if (packageName != m.Package)
                throw new NameNotFoundException(packageName);
            return new PackageInfo { VersionName = m.VersionName };
        }
    }

    /// <summary>The app's AndroidManifest.xml: package, versionName, uses-permission.</summary>
    internal sealed class AppManifest
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static Assembly appAssembly;
        static AppManifest cached;
        static string cachedPath;

        public string Package, VersionName;
        public HashSet<string> Permissions = new HashSet<string>();

        internal static void NoteAppAssembly(Assembly a)
        {
            if (a != typeof(AppManifest).Assembly) appAssembly = a;
        }

        /// <summary>The manifest beside the app's assembly (else the entry assembly, the base
        /// folder or any loaded assembly); throws when the app has none.</summary>
        public static AppManifest Load()
        {
            var path = Find() ?? throw new FileNotFoundException(
                "AndroidManifest.xml not found beside the app's assembly", "AndroidManifest.xml");
            lock (A)
            {
                if (path == cachedPath) return cached;
                var root = XDocument.Load(path).Root;
                var m = new AppManifest
                {
                    Package = (string)root.Attribute("package"),
                    VersionName = (string)root.Attribute(A + "versionName"),
                };
                foreach (var p in root.Elements().Where(e => e.Name.LocalName == "uses-permission"))
                    m.Permissions.Add((string)p.Attribute(A + "name"));
                cached = m;
                cachedPath = path;
                return m;
            }
        }

        static string Find()
        {
            var dirs = new List<string>();
            void Add(Assembly a)
            {
                try { if (a != null && !a.IsDynamic && a.Location != "") dirs.Add(Path.GetDirectoryName(a.Location)); }
                catch (NotSupportedException) { }
            }
            Add(appAssembly);
            Add(Assembly.GetEntryAssembly());
            dirs.Add(AppDomain.CurrentDomain.BaseDirectory);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) Add(a);
            return dirs.Select(d => Path.Combine(d, "AndroidManifest.xml")).FirstOrDefault(File.Exists);
        }
    }
}
