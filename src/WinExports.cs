/*
 * Declares user32's GetMessage, TranslateMessage and DispatchMessage and a managed copy of the MSG
 * record, so a caller can pump window messages itself: fetch one, translate key input, then hand
 * it to its window procedure.
 */
using System;
using System.Runtime.InteropServices;

namespace MyDelegato
{
    /// <summary>
    /// user32 message loop functions used by MyBackgroundWorker2.RunAndLockForm.
    /// </summary>
    public static class WinExports
    {
        /// <summary>
        /// Sequential layout keeps the fields in the native record's order, so they must stay in
        /// this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeMessage
        {
            public IntPtr handle;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point p;
        }

        [DllImport("user32.dll")]
        public static extern bool GetMessage(out NativeMessage lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref NativeMessage lpMsg);

        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage(ref NativeMessage lpMsg);
    }
}
