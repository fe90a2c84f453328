using System;
using System.Runtime.InteropServices;

namespace WinowHelper
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// The shell's APPBARDATA, for SHAppBarMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    /// <summary>
    /// Desktop, shell and taskbar calls: the special windows, window ownership and the app bar
    /// that brings the shell's full-screen notifications.
    /// </summary>
    public static class APIWrapper
    {
        public enum AppBarMessages
        {
            ABM_NEW = 0x00,
            ABM_REMOVE = 0x01,
            ABM_GETTASKBARPOS = 0x05,
        }

        public enum AppBarNotifications
        {
            ABN_FULLSCREENAPP = 0x02,
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("shell32.dll")]
        public static extern uint SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// The id of the process that made the window, zero when the window does not exist.
        /// </summary>
        public static IntPtr GetActiveProcessId(IntPtr hwnd)
        {
            DepthTransformer.WindowHelper.User32.GetWindowThreadProcessId(hwnd, out var processId);
            return processId;
        }

        /// <summary>
        /// The taskbar's edge and rectangle; throws when the shell gives none (no taskbar).
        /// </summary>
        public static APPBARDATA GetTaskbarRect()
        {
            var abd = new APPBARDATA();
            abd.cbSize = Marshal.SizeOf(abd);
            if (SHAppBarMessage((int)AppBarMessages.ABM_GETTASKBARPOS, ref abd) == 0)
            {
                throw new InvalidOperationException("ABM_GETTASKBARPOS failed");
            }
            return abd;
        }

        /// <summary>
        /// Whether owner is hwnd itself or one of its parents or owners.
        /// </summary>
        public static bool IsOwner(IntPtr owner, IntPtr hwnd)
        {
            for (var h = hwnd; h != IntPtr.Zero; h = GetParent(h))
            {
                if (h == owner)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
