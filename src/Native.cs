/*
 * Declares the user32 functions the program calls: hotkey registration and removal, icon handle
 * release, and the capture release and message send that let MainForm.BeginDrag hand a drag to the
 * system as a title-bar press.
 */
using System;
using System.Runtime.InteropServices;

namespace Chiri
{
    /// <summary>user32 里用到的几个函数。</summary>
    static class Native
    {
        public const int WM_HOTKEY = 0x0312, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
