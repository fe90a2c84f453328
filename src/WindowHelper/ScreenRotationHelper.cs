using System.Windows.Forms;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// The primary display's rotation.
    /// </summary>
    public static class ScreenRotationHelper
    {
        /// <summary>
        /// Rotation as the display settings give it (DMDO_DEFAULT, DMDO_90, DMDO_180, DMDO_270).
        /// </summary>
        public enum DisplayOrientation
        {
            Default = 0,
            Rotate90 = 1,
            Rotate180 = 2,
            Rotate270 = 3,
        }

        public static DisplayOrientation GetScreenOrientation()
        {
            return (DisplayOrientation)SystemInformation.ScreenOrientation;
        }
    }
}
