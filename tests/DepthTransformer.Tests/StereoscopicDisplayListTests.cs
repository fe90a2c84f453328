using System;
using System.IO;
using System.Text;
using MelriRio.WindowHelper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DepthTransformer.Tests
{
    public class StereoscopicDisplayListTests
    {
        /// <summary>
        /// A base EDID block whose first descriptor is the display-name descriptor (tag 0xFC),
        /// holding the name as a display sends it: ended by a line feed, padded with spaces.
        /// </summary>
        private static byte[] EdidWithName(string name)
        {
            var edid = new byte[128];
            edid[8] = 0x24;
            edid[9] = 0xD0; // maker id "IFP"
            edid[57] = 0xFC;
            var text = Encoding.ASCII.GetBytes((name + "\n").PadRight(13));
            Array.Copy(text, 0, edid, 59, 13);
            return edid;
        }

        /// <summary>
        /// Each model LicenseManager accepts, as the display names itself, must be found by
        /// MonitorHelper.FindMonitor's comparison against the shipped list.
        /// </summary>
        [Fact]
        public void ShippedListNamesTheModelsReadFromTheEdid()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StereoscopicDisplayList.json");
            var devices = (JArray)JObject.Parse(File.ReadAllText(path))["devices"];

            foreach (var name in new[] { "3D Display", "IFP Display" })
            {
                var (manufacturer, model) = MonitorHelper.Parse(EdidWithName(name));
                Assert.Equal("IFP", manufacturer);
                Assert.Contains(devices, d => string.Equals(d.Value<string>("ModelName"), model, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
