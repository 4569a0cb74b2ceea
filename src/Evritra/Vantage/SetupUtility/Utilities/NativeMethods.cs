using System;
using System.Runtime.InteropServices;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    /// <summary>
    /// Wraps native methods for interop.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Required flags when moving/deleting a file to available upon next reboot
        /// </summary>
        [Flags]
        public enum MoveFileFlags
        {
            /// <summary>
            /// Values match the MOVEFILE_* flags of the Win32 MoveFileEx call and are combined as
            /// bit flags.
            /// </summary>
            MovefileReplaceExisting = 0x1,
            MovefileCopyAllowed = 0x2,
            MovefileDelayUntilReboot = 0x4,
            MovefileWriteThrough = 0x8
        }

        /// <summary>
        /// The window message that is broadcast to all popups when an explorer environment variable (such as PATH) is updated
        /// </summary>
        public const int WmSettingchange = 0x1A;

        /// <summary>
        /// SMTO_ABORTIFHUNG flag used with SendMessageTimeout
        /// </summary>
        public const int SmtoAbortifhung = 0x0002;

        /// <summary>
        /// Constant for broadcasting SendMessage commands to all children of the desktop window
        /// </summary>
        public static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);

        /// <summary>
        /// P/Invoke to allow pending deletions of a file
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Sends a message to a window and returns immediately if the message times out
        /// </summary>
        /// <remarks>Used for broadcasting a message to all windows</remarks>
        /// <param name="hWnd">Window handle to send the message to</param>
        /// <param name="msg">Message to broadcast</param>
        /// <param name="wParam">Param1</param>
        /// <param name="lParam">Param2</param>
        /// <param name="fuFlags">Send flags</param>
        /// <param name="uTimeout">Default time to wait for a message response (if SMTO_ABORTIFHUNG is specified)</param>
        /// <param name="lpdwResult">Additional flags (optional)</param>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            int msg,
            IntPtr wParam,
            string lParam,
            uint fuFlags,
            uint uTimeout,
            IntPtr lpdwResult);
    }
}
