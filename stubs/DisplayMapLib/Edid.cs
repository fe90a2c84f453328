// Stands in for the library that reads the EDID of each display device, which is not rebuilt:
// no display's EDID can be read here, so Get finds none and no display is ever recognised.
namespace DisplayMapLib
{
    /// <summary>
    /// The EDID of one display device.
    /// </summary>
    public class Edid
    {
        /// <summary>
        /// The EDIDs of the displays that could be read: none in this stand-in.
        /// </summary>
        public static Edid[] Get()
        {
            return new Edid[0];
        }

        /// <summary>
        /// The parsed EDID, or null when it is unreadable, as it always is here.
        /// </summary>
        public EdidDetail GetDetail()
        {
            return null;
        }
    }

    /// <summary>
    /// The maker, serial number and model a display's EDID names.
    /// </summary>
    public class EdidDetail
    {
        public string Manufacturer { get; set; }
        public string SN { get; set; }
        public string Model { get; set; }
    }
}
