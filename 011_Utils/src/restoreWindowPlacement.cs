using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace restoreWindowState
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    /// <summary>
    /// The user32 WINDOWPLACEMENT record: show state and the restored, minimized and maximized
    /// positions of a window in workspace coordinates.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    public static class restoreWindowPlacement
    {
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMAXIMIZED = 3;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// A normal 1000x700 window at (100, 100), for when no placement was saved yet.
        /// </summary>
        public static WINDOWPLACEMENT SafeFallbackValue
        {
            get
            {
                return new WINDOWPLACEMENT
                {
                    length = Marshal.SizeOf(typeof(WINDOWPLACEMENT)),
                    flags = 0,
                    showCmd = SW_SHOWNORMAL,
                    minPosition = new POINT(-1, -1),
                    maxPosition = new POINT(-1, -1),
                    normalPosition = new RECT(100, 100, 1100, 800)
                };
            }
        }

        /// <summary>
        /// A saved window comes back maximized or normal; a minimized or hidden state is restored
        /// as normal, so the window never reopens out of sight.
        /// </summary>
        public static void SetPlacement(Window window, WINDOWPLACEMENT placement)
        {
            placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
            placement.flags = 0;
            placement.showCmd = placement.showCmd == SW_SHOWMAXIMIZED ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL;

            var handle = new WindowInteropHelper(window).Handle;
            SetWindowPlacement(handle, ref placement);
        }

        public static WINDOWPLACEMENT GetPlacementStruct(this Window window)
        {
            var placement = new WINDOWPLACEMENT
            {
                length = Marshal.SizeOf(typeof(WINDOWPLACEMENT))
            };

            var handle = new WindowInteropHelper(window).Handle;
            GetWindowPlacement(handle, ref placement);
            return placement;
        }
    }
}
