using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// One display monitor: its handle, GDI device name, whether it is the primary one and its
    /// area in physical pixels.
    /// </summary>
    public class MonitorInfo
    {
        public IntPtr Hmon { get; set; }
        public string DeviceName { get; set; }
        public bool IsPrimary { get; set; }
        public Rectangle MonitorArea { get; set; }
    }

    public static class MonitorEnumerationHelper
    {
        /// <summary>
        /// Bit in MONITORINFOEX.dwFlags that marks the primary monitor.
        /// </summary>
        private const uint MONITORINFOF_PRIMARY = 1;

        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

        /// <summary>
        /// Unicode layout to match GetMonitorInfoW, so szDevice marshals as 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public User32.RECT rcMonitor;
            public User32.RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        /// <summary>
        /// All monitors of the desktop, in the order the system enumerates them.
        /// </summary>
        public static List<MonitorInfo> GetMonitors()
        {
            var monitors = new List<MonitorInfo>();
            // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete
            // when the call returns.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, hdc, rect, data) =>
            {
                // cbSize must be the size of the extended struct; otherwise the system does not
                // fill szDevice.
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(MONITORINFOEX)) };
                // A monitor whose info cannot be read is left out.
                if (GetMonitorInfo(hMonitor, ref info))
                {
                    // Example: left 1920, top 0, right 3840, bottom 1080 gives a rectangle at
                    // (1920, 0) sized 1920x1080.
                    var r = info.rcMonitor;
                    monitors.Add(new MonitorInfo
                    {
                        Hmon = hMonitor,
                        DeviceName = info.szDevice,
                        IsPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                        MonitorArea = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom),
                    });
                }
                // Returning true continues the enumeration; false would stop it.
                return true;
            }, IntPtr.Zero);
            return monitors;
        }
    }
}
