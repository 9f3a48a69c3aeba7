/*
 * Copies files through the shell's SHFileOperation, with the given window as owner of the shell's
 * progress and prompt UI. Source and destination lists are paired entry by entry because of the
 * multiple-destinations flag. Both lists go to the shell as double-null-terminated strings in
 * unmanaged memory, which is freed right after the call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Drarovia.Scatter
{
    public class FileCopy
    {
        public static bool CopyWithShell(Window window, IList<string> sourceFilePaths, IList<string> destFilePaths)
        {
            var windowHandle = new WindowInteropHelper(window).Handle;

            var fileop = new ShellApi.SHFILEOPSTRUCT();
            fileop.hwnd = windowHandle;
            fileop.wFunc = (uint)ShellApi.ShellFileOperation.FO_COPY;
            string source = StringArrayToMultiString(sourceFilePaths);
            string dest = StringArrayToMultiString(destFilePaths);
            fileop.pFrom = Marshal.StringToHGlobalUni(source);
            fileop.pTo = Marshal.StringToHGlobalUni(dest);
            fileop.fFlags = 0x0001; // FOF_MULTIDESTFILES
            fileop.lpszProgressTitle = "Copying...";
            fileop.fAnyOperationsAborted = 0;
            fileop.hNameMappings = IntPtr.Zero;

            // The buffers are freed and the shell is notified before either result check. The
            // method returns false when the shell reports an error or when any part of the
            // operation was aborted.
            int retVal = ShellApi.SHFileOperation(ref fileop);
            Marshal.FreeHGlobal(fileop.pFrom);
            Marshal.FreeHGlobal(fileop.pTo);
            ShellApi.SHChangeNotify(0x7FFFFFFF, 3, IntPtr.Zero, IntPtr.Zero);
            if (retVal != 0)
            {
                return false;
            }
            if (fileop.fAnyOperationsAborted != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: [a, b] becomes "a\0b\0\0". Each entry ends with a null character, and one more
        /// null character ends the list.
        /// </summary>
        static string StringArrayToMultiString(IList<string> stringArray)
        {
            string multiString = "";

            if (stringArray == null)
                return "";

            for (int i = 0; i < stringArray.Count; i++)
                multiString += stringArray[i] + '\0';

            multiString += '\0';

            return multiString;
        }
    }
}
