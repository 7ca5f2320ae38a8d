using System;
using System.Runtime.InteropServices;

namespace Festplattenwarner
{
    /// <summary>
    /// P/Invoke declarations for console, DOS-device and recycle-bin calls. For functions marked
    /// SetLastError, Marshal.GetLastWin32Error gives the Win32 error after a failed call.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllocConsole();

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, [Out] char[] lpTargetPath, int ucchMax);

        /// <summary>
        /// Both shell calls return an HRESULT, and the callers treat anything but 0 as failure.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Auto)]
        public static extern int SHQueryRecycleBin(string pszRootPath, ref ShQueryRbInfo pSHQueryRBInfo);

        [DllImport("shell32", CharSet = CharSet.Auto)]
        public static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        // shellapi.h packs this struct to 1 byte in 32-bit processes and naturally in 64-bit ones: the sizes
        // start at a pointer's size either way, so cbSize (a DWORD) is pointer-sized here to take the padding.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ShQueryRbInfo
        {
            public IntPtr cbSize;
            public long i64Size;
            public long i64NumItems;
        }
    }
}
