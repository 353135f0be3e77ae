using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace netExtensionLib.Window
{
    /// <summary>
    /// A window by its handle: its title, size and place on the screen (user32).
    /// </summary>
    public class HwndObject
    {
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        public HwndObject(IntPtr hwnd)
        {
            Hwnd = hwnd;
        }

        public IntPtr Hwnd { get; }

        public string Title => Win32WindowTools.GetText(Hwnd);

        public Size Size
        {
            get
            {
                var rect = GetRect();
                return new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
        }

        /// <summary>
        /// The upper left corner on the screen; setting it moves the window without resizing it.
        /// </summary>
        public Point Location
        {
            get
            {
                var rect = GetRect();
                return new Point(rect.Left, rect.Top);
            }
            set
            {
                SetWindowPos(Hwnd, IntPtr.Zero, value.X, value.Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
        }

        private RECT GetRect()
        {
            RECT rect;
            GetWindowRect(Hwnd, out rect);
            return rect;
        }
    }
}
