// Stands in for Xam.Plugin.Media (Plugin.Media) on Android: the camera. The picture it takes is the
// file named by the device setting DEVICE_CAMERA (unset: the device has no camera). Taking one asks
// for the camera permission (Plugin.Permissions), then copies the picture to
// <Personal folder>/<Directory>/<Name>, replacing a file of that name.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }

        public string Path { get; }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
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

        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (!IsCameraAvailable) return null;
            if (!await Plugin.Permissions.PermissionsImplementation.Current.RequestAsync(Android.Manifest.Permission.Camera))
                throw new UnauthorizedAccessException("camera permission denied");
            token.ThrowIfCancellationRequested();
            string source = Picture;
            if (!File.Exists(source)) return null; // the camera app was closed without a picture

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), options.Directory ?? "");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, options.Name);
            File.Copy(source, path, true);
            return new MediaFile(path);
        }
    }
}
