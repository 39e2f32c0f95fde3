// Stands in for Xamarin.Forms.Platform.Android's Forms class and the services it installs into the
// real Xamarin.Forms core: Device.PlatformServices (main thread, timers, named sizes, hashes, web
// streams, assemblies, user store), Device.Info (a 360x640 dp phone at 3x), the animation ticker
// and the (empty) system resources the Application asks the DependencyService for.
// Headless: nothing is drawn; the phone stand-in's screen prints the pages instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static global::Android.Content.Context context;

        /// <summary>The activity given to Init.</summary>
        public static global::Android.Content.Context Context => context;

        public static bool IsInitialized { get; private set; }

        /// <summary>Installs the headless Android platform into Xamarin.Forms. Usable in-process:
        /// Forms.Init(new Android.App.Activity(), null) starts a main thread when none runs.</summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            context = activity;
            Looper.EnsureMain();
            if (IsInitialized) return;
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, AndroidSystemResources>();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    sealed class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Looper.Main.IsMainThread;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Looper.Main.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick() { if (callback()) Looper.Main.PostDelayed(interval, Tick); }
            Looper.Main.PostDelayed(interval, Tick);
        }

        public Ticker CreateTicker() => new LooperTicker();

        // Nothing is drawn, so any size will do: larger for each step up from Micro.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Micro ? 10 : size == NamedSize.Small ? 12 : size == NamedSize.Large ? 20 : 15;

        public Color GetNamedColor(string name) => Color.Default;

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var request = WebRequest.Create(uri);
            using (cancellationToken.Register(request.Abort))
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            {
                if (response is HttpWebResponse http && (int)http.StatusCode >= 400) return null;
                var copy = new MemoryStream();
                using (var s = response.GetResponseStream()) await s.CopyToAsync(copy, 81920, cancellationToken).ConfigureAwait(false);
                copy.Position = 0;
                return copy;
            }
        }

        // The app's assemblies are loaded by the launcher before the app starts, so the
        // DependencyService and the registrar find their [assembly: Dependency] and exports.
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public IIsolatedStorageFile GetUserStoreForApplication() => new UserStore();

        public void OpenUriAction(Uri uri) => Screen.Note("open uri: " + uri);

        public void QuitApplication() { if (Screen.Started) Screen.Quit(0); }

        // No native views: measure text roughly as a phone would (8 dp a character, 20 dp a line).
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? "";
            var size = new Size(Math.Min(widthConstraint, Math.Max(40, text.Length * 8)), 20 * Math.Max(1, text.Split('\n').Length) + 8);
            return new SizeRequest(size, size);
        }
    }

    sealed class AndroidDeviceInfo : DeviceInfo
    {
        public AndroidDeviceInfo() { CurrentOrientation = DeviceOrientation.Portrait; }
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>The Application asks for the system resources; the app reads none of Device.Styles.</summary>
    sealed class AndroidSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Animation frames every 16 ms on the main thread while anything animates.</summary>
    sealed class LooperTicker : Ticker
    {
        Timer timer;
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        protected override void EnableTimer()
        {
            timer?.Dispose();
            timer = new Timer(_ => Looper.Main.Post(() => SendSignals(clock.ElapsedMilliseconds)), null, 16, 16);
        }

        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    /// <summary>The app's private files: the Personal folder ($HOME).</summary>
    sealed class UserStore : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), path);
        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }
}
