/*
 * Gets shell icons for file extensions as WPF images and caches them per extension in a static
 * dictionary. GetFileIcon asks SHGetFileInfo for a pattern such as *.pdf with the
 * use-file-attributes flag, so no real file is needed. ToImageSource copies the icon into a
 * BitmapSource and then releases the native icon handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Drarovia.Scatter
{
    public class FileTypeIcons
    {
        /// <summary>
        /// These flags are OR-combined into uFlags: icon, large or small size, and use of the given
        /// attributes instead of an existing file.
        /// </summary>
        const uint SHGFI_ICON = 0x100;
        const uint SHGFI_LARGEICON = 0x0; // 'Large icon
        const uint SHGFI_SMALLICON = 0x1; // 'Small icon
        const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Keyed by the exact extension string, so "pdf" and "PDF" are cached as separate entries.
        /// </summary>
        static Dictionary<string, ImageSource> icons = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Expects the extension without a leading dot, because GetFileIcon prefixes "*.". It
        /// always requests the large icon.
        /// </summary>
        public static ImageSource IconFromExtension(string ext)
        {
            ImageSource icon;
            icons.TryGetValue(ext, out icon);
            if (icon == null)
            {
                icon = ToImageSource(GetFileIcon(ext, true));
                icons[ext] = icon;
            }
            return icon;
        }

        private static ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            // No icon from the shell gives no image, and the next call asks the shell again.
            if (icon == null)
                return null;
            ImageSource imageSource = Imaging.CreateBitmapSourceFromHIcon(
                 icon.Handle,
                 Int32Rect.Empty,
                 System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // The image is a copy, so the shell's icon handle is released.
            DestroyIcon(icon.Handle);

            return imageSource;
        }

        public static System.Drawing.Icon GetFileIcon(string extension, bool largeIcon)
        {
            // Example: "txt" becomes "*.txt".
            string fullName = "*." + extension;
            SHFILEINFO fi = new SHFILEINFO();
            if (largeIcon)
                SHGetFileInfo(fullName, FILE_ATTRIBUTE_NORMAL, ref fi, (uint)Marshal.SizeOf(fi), SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES);
            else
                SHGetFileInfo(fullName, FILE_ATTRIBUTE_NORMAL, ref fi, (uint)Marshal.SizeOf(fi), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

            // If building an Icon from the returned handle throws, null is returned and the caller
            // gets no image.
            try
            {
                return System.Drawing.Icon.FromHandle(fi.hIcon);
            }
            catch
            {
                return null;
            }
        }
    }
}
