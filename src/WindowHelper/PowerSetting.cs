using System;
using System.Runtime.InteropServices;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// Power setting notifications (WM_POWERBROADCAST with PBT_POWERSETTINGCHANGE), used to learn
    /// when the display turns off or on.
    /// </summary>
    public static class PowerSetting
    {
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// The console display's state: 0 off, 1 on, 2 dimmed. Not readonly: it is passed by ref.
        /// </summary>
        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public uint Data;
        }

        /// <summary>
        /// Flags 0 (DEVICE_NOTIFY_WINDOW_HANDLE) sends the notifications to the window hRecipient.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterPowerSettingNotification(IntPtr Handle);
    }
}
