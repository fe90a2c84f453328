using System;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// Modifier keys of a global hotkey, with the values of RegisterHotKey's MOD_* flags.
    /// </summary>
    [Flags]
    public enum KeyModifiers
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }
}
