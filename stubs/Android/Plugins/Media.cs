// Stands in for Xam.Plugin.Media (Plugin.Media) on Android: the camera. The picture it takes is the
// file named by the device setting DEVICE_CAMERA (unset: the device has no camera). Taking one asks
// for the camera permission (Plugin.Permissions), then stores the picture, as the plug-in does, at
// <Personal folder>/<Directory>/<Name> (".jpg" added when there is no extension, "_1", "_2"...
// when the name is taken), resized by PhotoSize and re-encoded at CompressionQuality.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom }
    public enum CameraDevice { Rear, Front }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public CameraDevice DefaultCamera { get; set; }
        public bool SaveToAlbum { get; set; }
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int CustomPhotoSize { get; set; } = 100;
        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;

        public MediaFile(string path, Func<Stream> streamGetter, string albumPath = null)
        {
            Path = path;
            AlbumPath = albumPath;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }
        public string AlbumPath { get; set; }
        public Stream GetStream() => streamGetter();
        public void Dispose() { } // nothing held open: each GetStream opens the file anew
    }

    public class MediaPermissionException : Exception
    {
        public MediaPermissionException(params string[] permissions)
            : base(string.Join(", ", permissions) + " permission(s) are required.") { }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MediaImplementation();
    }

    sealed class MediaImplementation : IMedia
    {
        static string Picture => Environment.GetEnvironmentVariable("DEVICE_CAMERA");

        public Task<bool> Initialize() => Task.FromResult(true);

        public bool IsCameraAvailable => !string.IsNullOrEmpty(Picture);

        public bool IsTakePhotoSupported => true;

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (!IsCameraAvailable) return null;
            if (!await Plugin.Permissions.PermissionsImplementation.Current.RequestAsync(Android.Manifest.Permission.Camera))
                throw new MediaPermissionException(Android.Manifest.Permission.Camera);
            token.ThrowIfCancellationRequested();
            string source = Picture;
            if (!File.Exists(source)) return null; // the camera app was closed without a picture

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), options.Directory ?? "");
            Directory.CreateDirectory(dir);
            string name = string.IsNullOrEmpty(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            string ext = Path.GetExtension(name);
            if (ext == "") ext = ".jpg";
            string stem = Path.GetFileNameWithoutExtension(name), path = Path.Combine(dir, stem + ext);
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, stem + "_" + i + ext);

            await Task.Run(() => Store(source, path, options), token);
            return new MediaFile(path, () => File.OpenRead(path));
        }

        static void Store(string source, string path, StoreCameraMediaOptions o)
        {
            double scale = o.PhotoSize == PhotoSize.Small ? 0.25 : o.PhotoSize == PhotoSize.Medium ? 0.5
                         : o.PhotoSize == PhotoSize.Large ? 0.75 : o.PhotoSize == PhotoSize.Custom ? o.CustomPhotoSize / 100.0 : 1;
            var bmp = scale < 1 || o.CompressionQuality < 100 ? Android.Graphics.BitmapFactory.DecodeFile(source) : null;
            if (bmp == null) { File.Copy(source, path); return; }
            using (bmp)
            using (var scaled = scale < 1 ? Android.Graphics.Bitmap.CreateScaledBitmap(bmp,
                       Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale)), true) : null)
            using (var f = File.Create(path))
                (scaled ?? bmp).Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, o.CompressionQuality, f);
        }
    }
}
