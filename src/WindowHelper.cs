/*
 * Wraps two Desktop Window Manager calls so that a WPF window can show the glass frame extended
 * into its client area at the top and bottom.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Drarovia.Scatter
{
    public static class WindowHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

        /// <summary>
        /// Extends the glass frame into the window by top and bottom (in WPF units). Without desktop
        /// composition the window is left as it is.
        /// </summary>
        public static void ExtendTransparency(Window window, double top, double bottom)
        {
            bool enabled;
            // A nonzero HRESULT means the query itself failed; that or composition being off
            // returns before the window is changed.
            if (DwmIsCompositionEnabled(out enabled) != 0 || !enabled)
            {
                return;
            }

            // The window must already have a handle, as after SourceInitialized; before that no
            // HwndSource exists for it.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            // TransformToDevice scales WPF units to device pixels, and M22 is its vertical factor:
            // at a scale of 1.5 a top of 30 becomes 45 pixels.
            var toDevice = source.CompositionTarget.TransformToDevice;
            // Both the WPF background and the HWND's composition background must be transparent,
            // or the painted surface hides the glass.
            window.Background = Brushes.Transparent;
            source.CompositionTarget.BackgroundColor = Colors.Transparent;

            var margins = new MARGINS
            {
                cyTopHeight = (int)Math.Round(top * toDevice.M22),
                cyBottomHeight = (int)Math.Round(bottom * toDevice.M22)
            };
            DwmExtendFrameIntoClientArea(source.Handle, ref margins);
        }
    }
}
