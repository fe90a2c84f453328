/*
 * Mutable description of one hotkey: an id, a virtual-key code and four modifier flags. The
 * constructor sets Control to true by default and the other flags to false.
 */
namespace DepthTransformer.WindowHelper
{
    public class HotkeyConfig
    {
        public int Id { get; set; }
        public int VirtualKeyCode { get; set; }
        public bool Control { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
        public bool Tab { get; set; }

        public HotkeyConfig(int id, int virtualKeyCode, bool control = true, bool alt = false, bool shift = false, bool tab = false)
        {
            Id = id;
            VirtualKeyCode = virtualKeyCode;
            Control = control;
            Alt = alt;
            Shift = shift;
            Tab = tab;
        }
    }
}
