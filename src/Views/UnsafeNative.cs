using System;
using System.Runtime.InteropServices;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// The Windows calls a start of the program uses to send the running window its text (a
    /// WM_COPYDATA message), and the window to take that text and to come to the front.
    /// </summary>
    internal static class UnsafeNative
    {
        private const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, int message, nint wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sends the text to the window as the WM_COPYDATA message GetMessage reads.
        /// </summary>
        public static void SendMessage(nint handle, string text)
        {
            COPYDATASTRUCT data = new COPYDATASTRUCT { cbData = text.Length * 2, lpData = Marshal.StringToHGlobalUni(text) };
            SendMessage(handle, WM_COPYDATA, 0, ref data);
            Marshal.FreeHGlobal(data.lpData);
        }

        /// <summary>
        /// The text of a WM_COPYDATA message, null for any other message.
        /// </summary>
        public static string GetMessage(int message, nint lParam)
        {
            if (message != WM_COPYDATA || lParam == 0)
            {
                return null;
            }
            COPYDATASTRUCT data = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            return Marshal.PtrToStringUni(data.lpData, data.cbData / 2);
        }
    }
}
