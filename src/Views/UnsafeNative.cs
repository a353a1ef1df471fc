using System;
using System.Runtime.InteropServices;

namespace UniversalDeviceApplication.Views
{
    /// <summary>
    /// The Windows calls the window uses to take the text another start of the program sends it
    /// (a WM_COPYDATA message) and to come to the front.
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
