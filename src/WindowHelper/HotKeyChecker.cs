/*
 * Checks whether a key combination is already taken system-wide. It briefly registers the
 * combination as a global hotkey and releases it straight away. The public check converts the
 * modifier flags with the private helper, calls the Win32 registration, and inverts the result, so
 * a successful registration means the combination is free.
 */
using System;
using System.Windows.Forms;

namespace DepthTransformer.WindowHelper
{
    class HotKeyChecker
    {
        private const uint MOD_CONTROL = 0x0002;  // Ctrl 修饰键
        private const uint MOD_ALT = 0x0001;      // Alt 修饰键
        private const uint MOD_SHIFT = 0x0004;    // Shift 修饰键
        private const uint MOD_WIN = 0x0008;      // Windows 键修饰键
        private const uint VK_F1 = 0x70;          // F1 键的虚拟键码

        // 检查热键是否被占用（完整版，含修饰键）
        public static bool IsHotKeyRegistered(Keys key, KeyModifiers modifiers = KeyModifiers.None)
        {
            IntPtr hWnd = IntPtr.Zero;  // 全局热键用 IntPtr.Zero
            int id = 1;  // 临时 ID，检测完立即释放

            try
            {
                // 将修饰键转换为 API 需要的格式
                uint mods = ConvertModifiers(modifiers);
                // Masking with Keys.KeyCode strips any modifier bits carried inside the Keys
                // value, so Keys.Control | Keys.F1 becomes just the F1 code; modifiers come only
                // from the separate argument.
                uint virtualKey = (uint)(key & Keys.KeyCode);

                // 尝试注册热键
                bool isAvailable = User32.RegisterHotKey(hWnd, id, mods, virtualKey);

                if (isAvailable)
                {
                    // 检测成功：立即释放，不留痕迹
                    User32.UnregisterHotKey(hWnd, id);
                }

                // The method answers "is it taken", so the registration result is negated.
                return !isAvailable;  // 注册成功 = 未被占用；失败 = 已被占用
            }
            catch
            {
                // Any exception counts as occupied, so a failed check never reports the key as
                // free.
                return true;  // 出错时默认视为被占用
            }
        }

        // 转换修饰键（内部辅助方法）
        private static uint ConvertModifiers(KeyModifiers modifiers)
        {
            // Each flag is tested independently and OR-ed in, so Control | Shift gives 0x0002 |
            // 0x0004 = 0x0006.
            uint result = 0;
            if ((modifiers & KeyModifiers.Alt) == KeyModifiers.Alt)
                result |= MOD_ALT;
            if ((modifiers & KeyModifiers.Control) == KeyModifiers.Control)
                result |= MOD_CONTROL;
            if ((modifiers & KeyModifiers.Shift) == KeyModifiers.Shift)
                result |= MOD_SHIFT;
            if ((modifiers & KeyModifiers.Win) == KeyModifiers.Win)
                result |= MOD_WIN;
            return result;
        }
    }
}
