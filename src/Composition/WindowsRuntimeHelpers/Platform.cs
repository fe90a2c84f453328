using DepthTransformer.WindowHelper;
using Microsoft.Win32;

namespace DepthTransformer.Composition.WindowsRuntimeHelpers
{
    /// <summary>
    /// What the running Windows is.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Windows 11 starts at build 22000. The registry is read because Environment.OSVersion
        /// reports 6.2 to a program without a compatibility manifest.
        /// </summary>
        public static bool IsWindows11()
        {
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                var currentBuild = key?.GetValue("CurrentBuild") as string;
                if (int.TryParse(currentBuild, out int build))
                {
                    return build >= 22000;
                }
            }
            NLogService.WriteLog("Platform|CurrentBuild could not be read");
            return false;
        }
    }
}
