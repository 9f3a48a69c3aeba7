/*
 * Lets only one copy of the application run, and tells the running copy when another one starts.
 * IsFirstInstance must be called first: it tries to take a named mutex, and a later process that
 * fails broadcasts a registered window message and shuts itself down. WindowCreated hooks a window
 * once it has a handle, and in the first process that hook raises OtherInstanceStarted.
 * ExitInstance releases the mutex on exit.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace Drarovia.Scatter
{
    public class SingleInstanceHelper
    {
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so both
        /// instances agree on it.
        /// </summary>
        private static readonly int WM_OTHERINSTANCESTARTED = RegisterWindowMessage("WM_OTHERINSTANCESTARTED|B6F21ED1-3971-4D85-B0B1-170C850FB4AF");

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        private Mutex instanceMutex;

        public EventHandler OtherInstanceStarted;

        public void ExitInstance()
        {
            if (instanceMutex != null)
                instanceMutex.ReleaseMutex();
        }

        public void WindowCreated(Window window)
        {
            window.SourceInitialized += window_SourceInitialized;
        }

        void window_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource source = PresentationSource.FromVisual((Window)sender) as HwndSource;
            source.AddHook(hwndSourceHook);
        }

        public bool IsFirstInstance()
        {
            bool createdNew;
            instanceMutex = new Mutex(true, "Drarovia.Scatter", out createdNew);
            if (createdNew)
                return true;

            // This process does not own the mutex, so the field is nulled to make ExitInstance
            // skip the release.
            instanceMutex = null;
            PostMessage((IntPtr)0xffff, WM_OTHERINSTANCESTARTED, IntPtr.Zero, IntPtr.Zero);
            System.Windows.Application.Current.Shutdown();
            return false;
        }

        IntPtr hwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_OTHERINSTANCESTARTED)
            {
                if (OtherInstanceStarted != null)
                    OtherInstanceStarted(this, new EventArgs());
            }
            return IntPtr.Zero;
        }
    }
}
