using System;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Media;

namespace Drarovia.Scatter
{
    public static class PreviewImageLoader
    {
        /// <summary>
        /// Returns a frozen image, so it can be built on a worker thread and used on the UI thread.
        /// </summary>
        public static ImageSource LoadPreviewImage(string contentFilePath)
        {
            // The file is opened twice, once for orientation metadata and once for decoding, so it
            // must stay readable until this method returns.
            var exifRotation = GetExifOrientation(contentFilePath);

            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.DecodePixelHeight = 100; // for faster loading; since we don't show fullsize images anyway, we don't need to load them fully
            bmp.CacheOption = BitmapCacheOption.OnLoad; // This is needed, since the preview image won't stay as long as the (labelFilePath) content file is deleted immediately after drag-drop. Do not make it lazy.
            bmp.StreamSource = new MemoryStream(File.ReadAllBytes(contentFilePath)); // read as a path, not parsed as a URI
            bmp.Rotation = exifRotation; // Automatic rotation for mobile images with EXIF rotation informatioon
            bmp.EndInit();
            bmp.Freeze();

            return bmp;
        }

        private static Rotation GetExifOrientation(string imageFilePath)
        {
            using (var stream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read))
            {
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);

                // extract EXIF information
                var metadata = frame.Metadata as BitmapMetadata;
                var query = "System.Photo.Orientation";
                if (metadata != null && metadata.ContainsQuery(query))
                {
                    var o = metadata.GetQuery(query);
                    if (o != null)
                    {
                        // EXIF orientation: 6 means turn 90, 3 means 180, 8 means 270. Mirrored
                        // values such as 7 and any others give no rotation.
                        switch ((ushort) o)
                        {
                            // assuming that windows automatically takes care of the "Normal" situation, we can ignore the 1st parameter.   
                            case 7: break;
                            case 6: return Rotation.Rotate90;
                            case 3: return Rotation.Rotate180;
                            case 8: return Rotation.Rotate270;
                        }
                    }
                }
            }
            return Rotation.Rotate0;
        }
    }
}
