/*
 * Event payload carrying the same id, virtual-key code and modifier flags as HotkeyConfig. All
 * values are set once by the constructor and exposed through get-only properties.
 */
using System;

namespace DepthTransformer.WindowHelper
{
    public class HotkeyPressedEventArgs : EventArgs
    {
        public int Id { get; }
        public int VirtualKeyCode { get; }
        public bool Control { get; }
        public bool Alt { get; }
        public bool Shift { get; }
        public bool Tab { get; }

        public HotkeyPressedEventArgs(int id, int virtualKeyCode, bool control, bool alt, bool shift, bool tab)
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
