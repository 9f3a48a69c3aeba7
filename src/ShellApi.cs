/*
 * Declares the shell32 entry points for shell file operations and change notifications, with the
 * structures they marshal. A caller fills SHFILEOPSTRUCT and passes it by reference to
 * SHFileOperation.
 */
using System;
using System.Runtime.InteropServices;

namespace Drarovia.Scatter
{
    /// <summary>
    /// The shell's file operations, Unicode as FileCopy fills them.
    /// </summary>
    public static class ShellApi
    {
        /// <summary>
        /// These values go into SHFILEOPSTRUCT.wFunc, which is a uint, so the uint base lets a
        /// plain cast carry them over unchanged.
        /// </summary>
        public enum ShellFileOperation : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            /// <summary>
            /// pFrom and pTo are raw pointers, so the caller allocates and frees the path buffers;
            /// the shell API reads each as a list of paths ended by a double null.
            /// </summary>
            public IntPtr pFrom;
            public IntPtr pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }

    /// <summary>
    /// Ansi, as FileTypeIcons' SHGetFileInfo is declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// ByValTStr puts a fixed-length character buffer inline in the struct, so under Ansi
        /// layout a longer name is cut to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
