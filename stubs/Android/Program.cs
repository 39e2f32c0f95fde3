// Stands in for Android's launcher and app process: `mono Android.exe <app assembly>` loads the
// app (resolving its assemblies from its folder), sets the UI culture from LANG as the device
// locale, makes this thread the main (UI) thread, creates the [Activity(MainLauncher = true)]
// class there and calls its OnCreate, then shows the screen on stdout and reads commands from
// stdin (see Forms/Screen.cs). Exit code 0 on `quit` or the end of stdin.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xamarin.Forms.Platform.Android;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono Android.exe <app assembly, e.g. ClockInDroid.dll>");
            return 2;
        }
        string path = Path.GetFullPath(args[0]), dir = Path.GetDirectoryName(path);
        if (!File.Exists(path)) { Console.Error.WriteLine("no such app assembly: " + path); return 2; }
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            string name = new AssemblyName(e.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            foreach (var ext in new[] { ".dll", ".exe" })
                if (File.Exists(Path.Combine(dir, name + ext))) return Assembly.LoadFrom(Path.Combine(dir, name + ext));
            return null;
        };

        string lang = Environment.GetEnvironmentVariable("LANG") ?? "";
        string culture = lang.StartsWith("zh_CN") ? "zh-CN" : lang.StartsWith("zh_TW") ? "zh-TW" : null;
        if (culture != null)
        {
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(culture);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture;
        }

        // The screen owns stdout; whatever the app writes to the console goes to stderr.
        var screen = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = false };
        Console.SetOut(Console.Error);
        var looper = Looper.Prepare();
        Screen.Start(screen);

        Type activity;
        try
        {
            var app = Assembly.LoadFrom(path);
            foreach (var r in app.GetReferencedAssemblies())
                try { Assembly.Load(r); } catch (Exception) { }
            Type[] types;
            try { types = app.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            activity = types.FirstOrDefault(t => typeof(Android.App.Activity).IsAssignableFrom(t)
                && t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("cannot load " + path + ": " + e);
            return 1;
        }
        if (activity == null)
        {
            Console.Error.WriteLine("no [Activity(MainLauncher = true)] class in " + path);
            return 1;
        }

        looper.Post(() =>
        {
            var a = (Android.App.Activity)Activator.CreateInstance(activity);
            var onCreate = typeof(Android.App.Activity).GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic);
            try { onCreate.Invoke(a, new object[] { new Android.OS.Bundle() }); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        });

        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        new Thread(() =>
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string command = line;
                looper.Post(() => Screen.Execute(command));
            }
            looper.Post(() => Screen.Quit(0));
        }) { IsBackground = true, Name = "stdin" }.Start();

        looper.Loop();
        return 0;
    }
}
