using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Windows.Interop
{
    public interface IClipboardWatcher
    {
        event EventHandler ClipboardChanged;
    }

    public static class ClipboardWatcherFactory
    {
        public static IClipboardWatcher Create(System.Windows.Window window)
        {
            return new ClipboardFormatListener(window);
        }

        /// <summary>
        /// Registers the window's handle as a Win32 clipboard format listener. WM_CLIPBOARDUPDATE
        /// arrives on the window's own thread, so ClipboardChanged is raised on the UI thread.
        /// </summary>
        private class ClipboardFormatListener : IClipboardWatcher
        {
            private const int WM_CLIPBOARDUPDATE = 0x031D;

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool AddClipboardFormatListener(IntPtr hwnd);

            public event EventHandler ClipboardChanged;

            public ClipboardFormatListener(System.Windows.Window window)
            {
                // The listener starts once the window has its handle, when it is first shown.
                window.SourceInitialized += (sender, e) =>
                {
                    var handle = new WindowInteropHelper(window).Handle;
                    HwndSource.FromHwnd(handle).AddHook(WndProc);
                    AddClipboardFormatListener(handle);
                };
            }

            private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_CLIPBOARDUPDATE && ClipboardChanged != null)
                {
                    ClipboardChanged(this, EventArgs.Empty);
                }
                return IntPtr.Zero;
            }
        }
    }
}
