using System.Windows.Forms;

namespace DepthTransformer.WindowHelper
{
    public static class WindowPositionHelper
    {
        /// <summary>
        /// The GDI device name of the primary display, such as \\.\DISPLAY1.
        /// </summary>
        public static string GetPrimaryScreenDeviceName()
        {
            return Screen.PrimaryScreen.DeviceName;
        }
    }
}
