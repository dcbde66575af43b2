/*
 * Win32 helpers for overlay windows: making a window click-through and kept off the taskbar,
 * minimizing without taking focus, and maximizing on a chosen monitor.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace UI
{
    public static class WindowUtils
    {
        [DllImport("user32.dll")]
        static extern Int32 GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, int opts);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        const int GWL_EXSTYLE = (-20);
        const int WS_EX_TRANSPARENT = 0x20;
        const int WS_EX_TOOLWINDOW = 0x80;
        const int SW_SHOWMINNOACTIVE = 7;

        public static void EnableInputPassThrough(IntPtr hwnd)
        {
            int currentWindowStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // WS_EX_TRANSPARENT lets mouse input pass to windows beneath, and WS_EX_TOOLWINDOW
            // keeps the window out of the taskbar and Alt+Tab. Other existing styles are kept.
            SetWindowLong(hwnd, GWL_EXSTYLE, currentWindowStyle | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
        }

        public static void MinimizeWithoutActivating(this Window window)
        {
            WindowInteropHelper interop = new WindowInteropHelper(window);
            ShowWindow(interop.Handle, SW_SHOWMINNOACTIVE);
        }

        /// <summary>
        /// Places a small 200x100 window at the centre of the target bounds, then maximizes it so
        /// Windows fills the monitor it sits on. For example, bounds (1920, 0, 2560, 1440) put it
        /// at (3100, 670).
        /// </summary>
        public static void MaximizeToMonitor(this Window window, Rect nativeResBounds)
        {
            WindowInteropHelper interop = new WindowInteropHelper(window);
            // The window is set back to Normal first so the move takes effect before maximizing
            // again.
            window.WindowState = WindowState.Normal;

            int windowMinWidth = 200;
            int windowMinHeight = 100;

            double x = nativeResBounds.Left + (nativeResBounds.Width - windowMinWidth) / 2;
            double y = nativeResBounds.Top + (nativeResBounds.Height - windowMinHeight) / 2;
            MoveWindow(interop.Handle, (int)x, (int)y, windowMinWidth, windowMinHeight, false);

            window.WindowState = WindowState.Maximized;
        }
    }
}
