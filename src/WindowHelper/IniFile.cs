/*
 * Reads and writes values in one INI file through the kernel32 private-profile functions, with the
 * file path fixed at construction. Read returns the raw text or the given default. ReadFloat and
 * ReadInt parse the text and fall back to a caller-supplied number. Write stores a string under a
 * section and key.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DepthTransformer.WindowHelper
{
    // 封装一个类来方便操作 INI 文件
    public class IniFile
    {
        // 写入值
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        // 读取值
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        private string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// 读取字符串
        /// </summary>
        public string Read(string section, string key, string defaultValue = "")
        {
            // Both the buffer capacity and the size argument are 255 characters, so a longer
            // stored value comes back cut short.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue, temp, 255, path);
            return temp.ToString();
        }

        /// <summary>
        /// 读取浮点数
        /// </summary>
        public float ReadFloat(string section, string key, float defaultValue)
        {
            StringBuilder temp = new StringBuilder(255);
            // An empty default is passed instead of defaultValue. A missing key then yields empty
            // text, which fails TryParse and returns the numeric default; a present but malformed
            // value ends up the same way.
            GetPrivateProfileString(section, key, "", temp, 255, path);
            // float.TryParse without a culture argument uses the current culture's number format.
            if (float.TryParse(temp.ToString(), out float result))
                return result;
            return defaultValue;
        }
        /// <summary>
        /// 读取int数
        /// </summary>
        public int ReadInt(string section, string key, int defaultValue)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", temp, 255, path);
            if (int.TryParse(temp.ToString(), out int result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// 写入值
        /// </summary>
        public void Write(string section, string key, string value)
        {
            // The Win32 call adds the section and key to the file if they are not already present.
            WritePrivateProfileString(section, key, value, path);
        }
    }
}
