// Stands in for Mono.Android's Android.Graphics (BitmapFactory, Bitmap) and Android.Net.Wifi
// (WifiManager). Bitmaps are decoded, scaled and encoded by Mono's System.Drawing (libgdiplus).
// The WiFi connection is the device setting DEVICE_WIFI "ssid,bssid"; unset means not connected.
using System;
using System.IO;
using System.Linq;
using SD = System.Drawing;

namespace Android.Graphics
{
    public struct AndroidBitmapInfo { public uint Width, Height; }

    public sealed class Bitmap : IDisposable
    {
        public enum CompressFormat { Jpeg, Png }

        SD.Bitmap image;

        internal Bitmap(SD.Bitmap image) { this.image = image; }

        SD.Bitmap Image => image ?? throw new InvalidOperationException("bitmap recycled");

        public AndroidBitmapInfo GetBitmapInfo() =>
            new AndroidBitmapInfo { Width = (uint)Image.Width, Height = (uint)Image.Height };

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0) throw new ArgumentException("empty size");
            var dst = new SD.Bitmap(dstWidth, dstHeight, SD.Imaging.PixelFormat.Format32bppArgb);
            using (var g = SD.Graphics.FromImage(dst))
            {
                g.InterpolationMode = filter ? SD.Drawing2D.InterpolationMode.HighQualityBilinear
                                             : SD.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = SD.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(src.Image, new SD.Rectangle(0, 0, dstWidth, dstHeight));
            }
            return new Bitmap(dst);
        }

        /// <summary>Writes the bitmap to stream; quality (0-100) counts for JPEG only.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format == CompressFormat.Png)
            {
                Image.Save(stream, SD.Imaging.ImageFormat.Png);
                return true;
            }
            var codec = SD.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == SD.Imaging.ImageFormat.Jpeg.Guid);
            using (var ps = new SD.Imaging.EncoderParameters(1))
            {
                ps.Param[0] = new SD.Imaging.EncoderParameter(SD.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
                Image.Save(stream, codec, ps);
            }
            return true;
        }

        public void Recycle() { image?.Dispose(); image = null; }

        public void Dispose() => Recycle();
    }

    public static class BitmapFactory
    {
        /// <summary>Decoding hints the app sets; here a file is always decoded in full.</summary>
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public bool InPurgeable { get; set; }
        }

        /// <summary>The decoded file, or null when it is missing or not an image.</summary>
        public static Bitmap DecodeFile(string pathName, Options opts = null)
        {
            SD.Bitmap bmp;
            try
            {
                using (var img = SD.Image.FromStream(new MemoryStream(File.ReadAllBytes(pathName))))
                    bmp = new SD.Bitmap(img);
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException || e is OutOfMemoryException) { return null; }
            return new Bitmap(bmp);
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo
    {
        /// <summary>The network name in double quotes, or null when not connected.</summary>
        public string SSID { get; internal set; }
        /// <summary>The access point's MAC "aa:bb:cc:dd:ee:ff", or null when not connected.</summary>
        public string BSSID { get; internal set; }
    }

    public class WifiManager
    {
        public WifiInfo ConnectionInfo
        {
            get
            {
                var s = Environment.GetEnvironmentVariable("DEVICE_WIFI");
                int comma = s?.LastIndexOf(',') ?? -1;
                if (comma < 0 || comma == s.Length - 1)
                    return new WifiInfo();
                return new WifiInfo
                {
                    SSID = "\"" + s.Substring(0, comma).Trim() + "\"",
                    BSSID = s.Substring(comma + 1).Trim().ToLowerInvariant()
                };
            }
        }
    }
}
