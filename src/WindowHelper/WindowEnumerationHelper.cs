using System;
using System.Runtime.InteropServices;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// Which windows are real, shown windows that a capture can take.
    /// </summary>
    public static class WindowEnumerationHelper
    {
        private const int GWL_STYLE = -16;
        private const int WS_DISABLED = 0x08000000;
        private const int DWMWA_CLOAKED = 14;

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

        /// <summary>
        /// Whether the handle names an existing window that is visible.
        /// </summary>
        public static bool IsWindowValid(IntPtr hwnd)
        {
            return hwnd != IntPtr.Zero && User32.IsWindow(hwnd) && User32.IsWindowVisible(hwnd);
        }

        /// <summary>
        /// A visible, enabled, uncloaked top-level window other than the shell's desktop window.
        /// </summary>
        public static bool IsWindowValidForCapture(IntPtr hwnd)
        {
            return IsWindowValid(hwnd) && hwnd != WinowHelper.APIWrapper.GetShellWindow() &&
                User32.GetAncestor(hwnd, User32.GA_ROOT) == hwnd &&
                (User32.GetWindowLong(hwnd, GWL_STYLE) & WS_DISABLED) == 0 &&
                !IsClocked(hwnd);
        }

        /// <summary>
        /// Whether DWM keeps the window cloaked (hidden although "visible"), as for suspended
        /// store apps, windows on other virtual desktops or a closed Game Bar.
        /// </summary>
        public static bool IsClocked(IntPtr hwnd)
        {
            return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
        }
    }
}
