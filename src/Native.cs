using System;
using System.Runtime.InteropServices;

namespace MelvoTor
{
    // The few Windows calls the window makes that Windows Forms has no word for.
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint Size; public IntPtr Window; public uint Flags, Count, Timeout; }

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const uint FLASHW_ALL = 3, FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        // A dark title bar in the given colour (a COLORREF). Windows versions without either
        // attribute refuse it, and the title bar stays as it was.
        public static void DarkTitleBar(IntPtr window, int color)
        {
            int on = 1;
            DwmSetWindowAttribute(window, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
            DwmSetWindowAttribute(window, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
        }

        // Flashes the taskbar button until the window comes to the front.
        public static void Flash(IntPtr window)
        {
            FLASHWINFO info = new FLASHWINFO { Window = window, Flags = FLASHW_ALL | FLASHW_TIMERNOFG, Count = uint.MaxValue };
            info.Size = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
