/*
 * Identifies connected monitors by reading their EDID blocks and matches them against a JSON list
 * of expected display devices. GetMatchedMonitors walks display adapters and their monitors
 * through EnumDisplayDevices, while GetActualEDID walks present devices of the monitor class
 * through SetupAPI and pulls each EDID value from the device registry key via PullEDID. The two
 * sets are joined by monitor device ID, and Parse turns each EDID into a three-letter manufacturer
 * code and a model name. FindMonitor then picks the first JSON entry whose ModelName matches a
 * detected monitor, ignoring case, and returns a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using DepthTransformer.WindowHelper;
using Newtonsoft.Json.Linq;

namespace MelriRio.WindowHelper
{
    public class MonitorFullInfo : IEquatable<MonitorFullInfo>
    {
        public IntPtr Hmon { get; set; }
        public string GdiName { get; set; }
        public string PnpDeviceID { get; set; }
        public EdidData EdidData { get; set; }
        public string Manufacturer { get; set; }
        public string ModelName { get; set; }
        public string Lens {  get; set; }

        /// <summary>
        /// Copies every property; the EDID bytes get a new array, so changes to the clone's EDID
        /// don't reach the original, while the strings are immutable and shared.
        /// </summary>
        public MonitorFullInfo Clone()
        {
            return new MonitorFullInfo
            {
                Hmon = this.Hmon,
                GdiName = this.GdiName,
                PnpDeviceID = this.PnpDeviceID,
                EdidData = this.EdidData?.Clone(),
                Manufacturer = this.Manufacturer,
                ModelName = this.ModelName,
                Lens = this.Lens,
            };
        }
        /// <summary>
        /// Compares Hmon and four strings, the strings ignoring case; EdidData and Lens are left
        /// out, so two entries with different EDID bytes can still be equal.
        /// </summary>
        public bool Equals(MonitorFullInfo other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return Hmon.Equals(other.Hmon)
                   && string.Equals(GdiName, other.GdiName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(PnpDeviceID, other.PnpDeviceID, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Manufacturer, other.Manufacturer, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(ModelName, other.ModelName, StringComparison.OrdinalIgnoreCase)
                   ;
        }
        public override bool Equals(object obj) => Equals(obj as MonitorFullInfo);
        /// <summary>
        /// Hashes the same fields that Equals compares, so equal instances get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the products wrap on overflow instead of throwing, even when the
                // project enables checked arithmetic; a null string adds 0.
                int hash = 17;
                hash = hash * 23 + Hmon.GetHashCode();
                hash = hash * 23 + (GdiName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(GdiName) : 0);
                hash = hash * 23 + (PnpDeviceID != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(PnpDeviceID) : 0);
                hash = hash * 23 + (Manufacturer != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Manufacturer) : 0);
                hash = hash * 23 + (ModelName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(ModelName) : 0);
                return hash;
            }
        }
        public static bool operator ==(MonitorFullInfo left, MonitorFullInfo right)
        {
            // Two nulls or the same reference are equal; a null left side with a non-null right is
            // unequal, and a null right side makes Equals return false.
            if (ReferenceEquals(left, right)) return true;
            if (left is null) return false;
            return left.Equals(right);
        }

        public static bool operator !=(MonitorFullInfo left, MonitorFullInfo right)
        {
            return !(left == right);
        }
    }
    public class EdidData
    {
        /// <summary>
        /// Stores the caller's array without copying, so GetData hands out that same array and
        /// edits through it show in every holder; Clone makes an independent copy.
        /// </summary>
        private readonly byte[] _data;
        public EdidData(byte[] data)
        {
            _data = data;
        }

        public byte[] GetData() => _data;

        public EdidData Clone()
        {
            return new EdidData(_data.ToArray());
        }
    }

    public static class MonitorHelper
    {
        const int DICS_FLAG_GLOBAL = 0x00000001;
        const int DIREG_DEV = 0x00000001;
        const int KEY_READ = (0x20000 | 0x0001 | 0x0008 | 0x0010) & (~0x00100000);
        const int ERROR_SUCCESS = 0;
        const int DIGCF_PRESENT = 0x00000002;
        const int ERROR_NO_MORE_ITEMS = 259;
        const int ERROR_MORE_DATA = 234;
        const uint SPDRP_DRIVER = 0x00000009; // Value of the registry entry for the device 
        const uint SPDRP_HARDWAREID = 0x00000001;
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint RegEnumValue(
            UIntPtr hKey,
            uint dwIndex,
            StringBuilder lpValueName,
            ref uint lpcValueName,
            IntPtr lpReserved,
            IntPtr lpType,
            IntPtr lpData,
            ref Int32 lpcbData);

        [DllImport("setupapi.dll")]
        private static extern IntPtr SetupDiGetClassDevsEx(
            IntPtr ClassGuid,
            [MarshalAs(UnmanagedType.LPStr)] string enumerator,
            IntPtr hwndParent,
            Int32 Flags,
            IntPtr DeviceInfoSet,
            [MarshalAs(UnmanagedType.LPStr)] string MachineName,
            IntPtr Reserved);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern Int32 SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet,
                                                  Int32 MemberIndex,
                                                  ref SP_DEVINFO_DATA DeviceInterfaceData);
        [DllImport("Setupapi", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern UIntPtr SetupDiOpenDevRegKey(
            IntPtr hDeviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            int scope,
            int hwProfile,
            int parameterRegistryValueKind,
            int samDesired
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
                                                StringBuilder DeviceInstanceId, int DeviceInstanceIdSize,
                                                out int RequiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
                                                                uint Property, out uint PropertyRegDataType, byte[] PropertyBuffer,
                                                                uint PropertyBufferSize, out uint RequiredSize);
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(UIntPtr hKey);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);


        private static readonly Guid GUID_CLASS_MONITOR = new Guid(0x4d36e96e, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);


        public static MonitorFullInfo FindMonitor(JArray displayDeviceList)
        {
            // A null list returns null before any device enumeration runs.
            if (displayDeviceList == null)
            {
                return null;
            }
            // 构建所有监控器的映射表（O(1)查找）
            var monitorMap = GetMatchedMonitors()
                .Where(m => m != null && m.ModelName != null)
                .GroupBy(m => m.ModelName.ToUpperInvariant() ?? "")
                .ToDictionary(g => g.Key, g => g.First());


            // The dictionary keys are upper-cased model names and keep only the first monitor per
            // name, so two monitors of one model collapse to one entry. Devices are tried in list
            // order and the first hit wins.
            foreach (var device in displayDeviceList)
            {
                var defModelName = device.Value<string>("ModelName");
                // A device without a ModelName looks up the empty key, which exists only when some
                // monitor's EDID was shorter than 128 bytes, since GetModelName then returns an
                // empty string.
                var oModelName = defModelName?.ToUpperInvariant() ?? "";

                if (monitorMap.TryGetValue(oModelName, out var resultMonitor))
                {
                    NLogService.WriteLog($"找到匹配的显示器: {defModelName}");
                    return resultMonitor.Clone();
                }
            }
            return null;
        }
        [Flags]
        private enum DisplayDeviceStateFlags : int
        {
            /// <summary>The device is part of the desktop.</summary>
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            /// <summary>The device is the primary desktop device.</summary>
            PrimaryDevice = 0x4,
            /// <summary>Represents a pseudo device used to mirror application drawing for remoting or other purposes.</summary>
            MirroringDriver = 0x8,
            /// <summary>The device is VGA compatible.</summary>
            VGACompatible = 0x10,
            /// <summary>The device is removable; it cannot be the primary display.</summary>
            Removable = 0x20,
            /// <summary>The device has more display modes than its output devices support.</summary>
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000
        }
        /// <summary>
        /// The Ansi layout with fixed 32- and 128-character fields matches the EnumDisplayDevices
        /// import, which names no CharSet and so binds the ANSI entry point; cb must hold this
        /// struct's size before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Ansi)]
        private struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 128)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public DisplayDeviceStateFlags StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 128)]
            public string DeviceKey;
        }
        /// <summary>
        /// cbSize must be set to the marshaled size of this struct before SetupDiEnumDeviceInfo
        /// fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
             public int cbSize;  
            public Guid ClassGuid;  
            public uint DevInst;  
            public IntPtr Reserved;  
        }
        /// <summary>
        /// Returns one entry per display adapter that has an active, non-mirroring monitor whose
        /// device ID matches a key from GetActualEDID; adapters without such a match are left out,
        /// so the list can be empty.
        /// </summary>
        public static List<MonitorFullInfo> GetMatchedMonitors()
        {
            List<MonitorFullInfo> monitorList = new List<MonitorFullInfo>();
            IntPtr classGuidPointer = Marshal.AllocHGlobal(Marshal.SizeOf(GUID_CLASS_MONITOR));
            Marshal.StructureToPtr(GUID_CLASS_MONITOR, classGuidPointer, false);
            IntPtr hDevInfo = SetupDiGetClassDevsEx(classGuidPointer, null, IntPtr.Zero, DIGCF_PRESENT, IntPtr.Zero, null, IntPtr.Zero);

            DISPLAY_DEVICE displayDevice = new DISPLAY_DEVICE();
            // Each struct handed to EnumDisplayDevices is new and carries cb, as the API requires;
            // the outer loop ends when the adapter index runs past the last adapter.
            displayDevice.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            uint deviceIndex = 0;
            Dictionary<string, string> gdiNameDevIdMaps = new Dictionary<string, string>();
            Dictionary<string, EdidData> ediddic;
            while (EnumDisplayDevices(null, deviceIndex, ref displayDevice, 0))
            {
                DISPLAY_DEVICE monitorDevice = new DISPLAY_DEVICE();
                monitorDevice.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                uint monitorIndex = 0;
                // Passing the adapter name lists the monitors attached to that adapter instead of
                // the adapters themselves.
                while (EnumDisplayDevices(displayDevice.DeviceName, monitorIndex, ref monitorDevice, 0))
                {
                    // 确保设备处于活动状态
                    if ((monitorDevice.StateFlags & DisplayDeviceStateFlags.AttachedToDesktop) != 0 &&
                        (monitorDevice.StateFlags & DisplayDeviceStateFlags.MirroringDriver) == 0)
                    {
                        // Only the first attached, non-mirroring monitor of an adapter is
                        // recorded, because the loop breaks right after.
                        gdiNameDevIdMaps[displayDevice.DeviceName] = monitorDevice.DeviceID;
                        break; // 退出监视器枚举
                    }
                    monitorIndex++;
                    monitorDevice = new DISPLAY_DEVICE();
                    monitorDevice.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                }

                displayDevice = new DISPLAY_DEVICE();
                displayDevice.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                deviceIndex++;
            }
            ediddic = new Dictionary<string, EdidData>();
            GetActualEDID(ediddic);
            foreach (var item in gdiNameDevIdMaps)
            {
                string tgtGdiName = item.Key;
                string tgtPnpDeviceID = item.Value;

                // The join works only where the monitor's DeviceID text equals a key built in
                // GetActualEDID as hardware ID, backslash, driver value; other adapters are
                // dropped without notice.
                if (ediddic.TryGetValue(tgtPnpDeviceID, out var tgtEdidData))
                {
                    // Entries with EDID data shorter than 128 bytes get empty manufacturer and
                    // model strings rather than being skipped.
                    var (tgtManufactoryName, tgtModelName) = Parse(tgtEdidData.GetData());
                    monitorList.Add(new MonitorFullInfo { 
                        GdiName = tgtGdiName, 
                        PnpDeviceID = tgtPnpDeviceID,
                        EdidData = tgtEdidData,
                        Manufacturer=tgtManufactoryName,
                        ModelName=tgtModelName
                    });
                }
            }
            SetupDiDestroyDeviceInfoList(hDevInfo);
            Marshal.FreeHGlobal(classGuidPointer);
            return monitorList;
        }




        /// <summary>
        /// Fills dict with the EDID of each present device of the GUID_CLASS_MONITOR class, keyed
        /// by its first hardware ID, a backslash and its driver value, and always returns true.
        /// </summary>
        private static bool GetActualEDID(Dictionary<string, EdidData> dict)
        {
            Guid monitorGuid = GUID_CLASS_MONITOR;
            IntPtr cpMonitorGuid = Marshal.AllocHGlobal(Marshal.SizeOf(monitorGuid));
            Marshal.StructureToPtr(monitorGuid, cpMonitorGuid, false);
            IntPtr info = SetupDiGetClassDevsEx(
                                   cpMonitorGuid,
                                   null,
                                   IntPtr.Zero,
                                   DIGCF_PRESENT,
                                   IntPtr.Zero,
                                   null,          // Local Computer
                                   IntPtr.Zero);

            int memberIndex = 0;
            // The loop ends only when enumerating an index fails with ERROR_NO_MORE_ITEMS. An
            // index that fails for any other reason is skipped and the loop continues.
            while (true)
            {
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();

                devInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                if (SetupDiEnumDeviceInfo(info, memberIndex, ref devInfoData) > 0)
                {
                    var driverValue = string.Empty;
                    var hardwareId = string.Empty;
                    byte[] array = new byte[256];
                    // If a property is missing or longer than the 256-byte buffer, the call fails
                    // and that part of the key stays empty.
                    if (SetupDiGetDeviceRegistryProperty(info, ref devInfoData, SPDRP_DRIVER, out uint prdt, array, (uint)array.Length, out _))
                    {
                        driverValue = Encoding.Unicode.GetString(array).TrimEnd('\0');
                    }

                    if (SetupDiGetDeviceRegistryProperty(info, ref devInfoData, SPDRP_HARDWAREID, out prdt, array, (uint)array.Length, out _))
                    {
                        // The hardware ID property holds several null-separated strings; splitting
                        // and dropping empty pieces leaves the first ID first, and any leftover
                        // bytes from the driver read sit after a null and are not part of it.
                        string[] s = Encoding.Unicode.GetString(array).TrimEnd('\0').Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                        hardwareId = s.Length > 0 ? s[0] : string.Empty;
                    }
                    // For example, first hardware ID HW1 and driver value DRV give the key
                    // HW1\DRV.
                    string ret = $"{hardwareId}\\{driverValue}";
                    NLogService.WriteLog("hardwareId+driverValue: " + ret);

                    // 获取注册表
                    UIntPtr hDevRegKey = SetupDiOpenDevRegKey(info, ref devInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_READ);
                    NLogService.WriteLog($"devInfoData:{devInfoData.ClassGuid}");

                    // If the key failed to open, PullEDID's first enumeration fails and it returns
                    // null, so no entry is added.
                    var edidData = PullEDID(hDevRegKey);
                    if (edidData != null)
                    {
                        // A later device with the same key overwrites an earlier one.
                        dict[ret] = edidData;
                    }
                    RegCloseKey(hDevRegKey);

                }
                else if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                {
                    break;
                }
                memberIndex++;
            }

            // Free memory
            SetupDiDestroyDeviceInfoList(info);
            Marshal.FreeHGlobal(cpMonitorGuid);
            return true;
        }
        /// <summary>
        /// Scans every value of the open registry key and returns a copy of the data of the last
        /// value whose name contains EDID and that held at least one byte, or null if none did.
        /// </summary>
        private static EdidData PullEDID(UIntPtr hDevRegKey)
        {
            EdidData result = null;
            StringBuilder sbValueName = new StringBuilder(128);
            UInt32 ValueNameSize = 128;
            byte[] lpData = new byte[1024];
            // Native buffer that RegEnumValue writes value data into; it is zeroed from lpData
            // first and freed after the loop.
            IntPtr p = Marshal.AllocHGlobal(lpData.Length);
            Marshal.Copy(lpData, 0, p, lpData.Length);
            Int32 DataSize = 1024;
            uint dwIndex = 0;
            uint retValue = 0;
            // Ends at 259 ('no more items') or at any error but 234 (a value too long for the
            // buffers), such as an invalid key handle.
            while (retValue == ERROR_SUCCESS || retValue == ERROR_MORE_DATA)
            {
                // Both sizes are reset before every call because RegEnumValue replaces them with
                // the lengths it actually wrote.
                ValueNameSize = 128;
                DataSize = 1024;

                retValue = RegEnumValue(hDevRegKey, dwIndex, sbValueName, ref ValueNameSize, IntPtr.Zero, IntPtr.Zero,p, ref DataSize);
                string valueName = sbValueName.ToString();
                NLogService.WriteLog("valueName:" + valueName);
                // Only a successful read counts; on 234 the value didn't fit the buffers, so it is
                // skipped and the loop moves to the next index.
                if (retValue == ERROR_SUCCESS &&
                    valueName.Contains("EDID") && DataSize >= 1)
                {

                    byte[] dataCopy = new byte[DataSize];
                    Marshal.Copy(p, dataCopy, 0, DataSize);
                    result = new EdidData(dataCopy);
                }
                dwIndex++;
            }
            
            Marshal.FreeHGlobal(p);
            return result;
        }
        /// <summary>
        /// Returns the manufacturer code and model name from one EDID block; each half is an empty
        /// string when the data is null or shorter than 128 bytes.
        /// </summary>
        public static (String,String) Parse(byte[] data)
        {
            var manufacturerName = Manufacturer_Name(data);
            var modelName = GetModelName(data);
            return (manufacturerName, modelName);
        }
        // 制造商名字
        public static string Manufacturer_Name(byte[] EDID)
        {
            if (EDID == null || EDID.Length < 128)
                return "";

            // Bytes 8 and 9 form a big-endian 16-bit value holding three 5-bit letter codes in
            // bits 14-10, 9-5 and 4-0. For bytes 0x04, 0x43 the value is 0x0443, giving codes 1, 2
            // and 3, which ToCharByASCIIShort turns into ABC.
            int bytes = (EDID[8] << 8) + EDID[9];
            int nameByte1 = (bytes & 0b0111110000000000) >> 10;
            int nameByte2 = (bytes & 0b0000001111100000) >> 5;
            int nameByte3 = (bytes & 0b0000000000011111) >> 0;
            string strName1 = ToCharByASCIIShort(nameByte1).ToString();
            string strName2 = ToCharByASCIIShort(nameByte2).ToString() ?? "";
            string strName3 = ToCharByASCIIShort(nameByte3).ToString() ?? "";
            return strName1 + strName2 + strName3;
        }
        /// <summary>
        /// 寻找EDID中的显示描述符块，并尝试提取显示器型号名称
        /// </summary>
        /// <param name="EDID">EDID数据数组</param>
        /// <returns>显示器型号名称，如果未找到或无效则返回"Not Specified"</returns>
        public static string GetModelName(byte[] EDID)
        {
            // 检查输入是否为空或长度不足
            if (EDID == null || EDID.Length < 128)
            {
                // Short or missing data returns an empty string, unlike the Not Specified returned
                // when no name descriptor is found.
                return "";
            }

            // 遍历4个可能的显示描述符块
            for (int i = 0; i < 4; i++)
            {
                // 每个描述符块位于EDID数据的特定位置
                int blockStart = 54 + (i * 18);

                // 确保描述符块不超出数组边界
                if (blockStart + 17 >= EDID.Length)
                    break;

                // 检查是否为显示器名称描述符（由前三个字节为0和第四个字节为0xFC标识）
                if (EDID[blockStart + 0] == 0x00 &&
                    EDID[blockStart + 1] == 0x00 &&
                    EDID[blockStart + 2] == 0x00 &&
                    EDID[blockStart + 3] == 0xFC &&
                    EDID[blockStart + 4] == 0x00)
                {
                    // 提取型号名称数据（从偏移量+5开始的13字节）
                    return ExtractModelNameFromDescriptor(EDID, blockStart);
                }
            }

            // 如果没有找到显示描述符块
            return "Not Specified";
        }

        /// <summary>
        /// 从找到的描述符块中提取型号名称
        /// </summary>
        /// <param name="EDID">EDID数据</param>
        /// <param name="offset">描述符块的偏移量</param>
        /// <returns>清理后的型号名称</returns>
        private static string ExtractModelNameFromDescriptor(byte[] EDID, int offset)
        {
            try
            {
                // 提取型号名称字节数据（偏移量+5开始的13字节）
                byte[] modelBytes = new byte[13];
                // Descriptor i starts at 54 + 18 * i (54, 72, 90 or 108); for 108 the name bytes
                // are 113 to 125, inside any 128-byte EDID.
                Array.Copy(EDID, offset + 5, modelBytes, 0, 13);

                // 将字节转换为ASCII字符串
                string modelName = System.Text.Encoding.ASCII.GetString(modelBytes);

                // 使用正则表达式移除所有空白字符（空格、制表符、换行符等）
                modelName = Regex.Replace(modelName, @"\s", "");

                // 验证结果是否有效
                if (string.IsNullOrWhiteSpace(modelName) ||
                    modelName.All(c => c == '\0'))
                {
                    // A name made only of whitespace or of null bytes counts as absent.
                    return "Not Specified";
                }

                // The regex also strips inner spaces and the newline-plus-space padding after
                // short names, so AB 24 followed by a newline and spaces comes back as AB24.
                return modelName;
            }
            catch (Exception ex)
            {
                // 发生异常时返回错误信息
                NLogService.WriteLog("解析型号名称时出错: " + ex.Message);
                // Any exception is logged and reported as the text Error instead of being thrown.
                return "Error";
            }
        }
        public static char ToCharByASCIIShort(int a)
        {
            // Maps a 5-bit letter code to its character: 1 + 64 = 65 gives A and 26 gives Z, while
            // 0 gives @.
            return (char)(a + 64);
        }
    }
}
