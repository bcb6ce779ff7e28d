/*
 * Declares user32.dll calls for driving other windows: FindWindow finds a top-level window by
 * class or caption, FindWindowEx a child control within it, and SendMessage sends it a message
 * such as BM_CLICK or WM_CLOSE.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using System.Windows.Forms;

namespace Garvifen.Terminal.Watchdog
{
    public static class Win32
    {
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        public const int BM_CLICK   = 0xf5;
        public const int WM_CLOSE   = 0x10;

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);
        
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hWnd1, IntPtr hWnd2, string lpsz1, string lpsz2);

        /// <summary>
        /// The high bit of the returned short is set while the key is down, so a negative result
        /// means pressed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        internal static extern short GetKeyState(int virtualKeyCode);

    }

}
