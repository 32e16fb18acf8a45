/*
 * Declares Win32 constants and P/Invoke signatures from user32 and kernel32: the caption-click
 * message values, two style flags, UI language lookup, console attachment, working-set sizing and
 * process termination.
 */
using System;
using System.Runtime.InteropServices;

namespace IxnoFen
{
    internal static class Native
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 2;
        /// <summary>
        /// CS_DROPSHADOW is a window-class style and WS_MINIMIZEBOX is a window style, so their
        /// shared value does not clash.
        /// </summary>
        public const int CS_DROPSHADOW = 0x00020000;
        public const int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] public static extern ushort GetUserDefaultUILanguage();
        [DllImport("kernel32.dll")] public static extern bool AttachConsole(int processId);
        [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);
        /// <summary>
        /// Only this import sets SetLastError, so a failure reason can be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool TerminateProcess(IntPtr process, uint exitCode);
    }
}
