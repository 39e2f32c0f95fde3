using System;
using System.IO;

using Xamarin.Forms;

using Android.Graphics;

[assembly: Dependency(typeof(ClockIn.Droid.ComFunc))]

namespace ClockIn.Droid
{
    public class ComFunc : ComFuncInterFace
    {
        public ComFunc() { }
        /// <summary>
        /// Writes a scaled copy of sourceFile to targetFile. A missing or undecodable source leaves
        /// targetFile unwritten. The target directory is created if needed.
        /// </summary>
        public void DoResizeImage(string sourceFile, string targetFile, float maxWidth, float maxHeight)
        {
            if (File.Exists(sourceFile))
            {
                BitmapFactory.Options options = new BitmapFactory.Options
                {
                    InJustDecodeBounds = false,
                    InPurgeable = true,
                };

                using (var image = BitmapFactory.DecodeFile(sourceFile, options))
                {
                    if (image != null)
                    {
                        // Built as (height, width), so imageSize.Width holds the bitmap height.
                        // The ratio pairs each limit with the bitmap's own side, and the swapped
                        // arguments to CreateScaledBitmap below put its width back as the output
                        // width.
                        Size imageSize = new Size(image.GetBitmapInfo().Height, image.GetBitmapInfo().Width);

                        double ratio = Math.Min(maxWidth / imageSize.Height, maxHeight / imageSize.Width);
                        var directory = System.IO.Path.GetDirectoryName(targetFile);

                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        // Images that need little or no shrinking are copied byte for byte,
                        // over any earlier targetFile.
                        if (ratio > 0.9)
                        {
                            File.Copy(sourceFile, targetFile, true);
                        }
                        else
                        {
                            // Example: a 4000x3000 bitmap with max 1024x1024 gives ratio
                            // min(1024/4000, 1024/3000) = 0.256, so the output is 1024 wide and
                            // 768 tall.
                            int newWidth = (int)(ratio * imageSize.Width);
                            int newHeight = (int)(ratio * imageSize.Height);
                            using (Bitmap newBmp = Bitmap.CreateScaledBitmap(image, newHeight, newWidth, true))
                            {
                                using (Stream stream = File.Create(targetFile))
                                {
                                    // PNG ignores the quality value. Any other extension is
                                    // written as JPEG at quality 50.
                                    if (targetFile.ToLower().EndsWith("png"))
                                        newBmp.Compress(Bitmap.CompressFormat.Png, 100, stream);
                                    else
                                        newBmp.Compress(Bitmap.CompressFormat.Jpeg, 50, stream);
                                }
                                newBmp.Recycle();
                            }
                        }
                        image.Recycle();
                    }
                }
            }
        }
    }
}
