using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace DepthTransformer.WindowHelper
{
    public static class SettingsTools
    {
        /// <summary>
        /// The language dictionaries under Lang/. The first is the fallback for a culture that has
        /// none of its own.
        /// </summary>
        private static readonly string[] Languages = { "en-US", "zh-CN" };

        /// <summary>
        /// Modifier bits as the hotkeys use them (1 Alt, 2 Ctrl, 4 Shift, 8 Tab) and the
        /// virtual-key code of each modifier key, as the WebSocket API sends them.
        /// </summary>
        private static readonly (int modifier, int virtualKey)[] ModifierKeys =
        {
            (1, 0x12 /*VK_MENU*/), (2, 0x11 /*VK_CONTROL*/), (4, 0x10 /*VK_SHIFT*/), (8, 0x09 /*VK_TAB*/)
        };

        /// <summary>
        /// 0 follows the system language, 1 is English and 2 Simplified Chinese.
        /// </summary>
        public static void ResetLanguage(int language)
        {
            SwitchLanguage(language > 0 && language <= Languages.Length ? Languages[language - 1] : CultureInfo.CurrentUICulture.Name);
        }

        /// <summary>
        /// Swaps the merged language dictionary for the one of the culture, or of its nearest
        /// parent culture (zh-SG uses zh-CN through zh-Hans), or English.
        /// </summary>
        public static void SwitchLanguage(string cultureName)
        {
            string language = Languages[0];
            try
            {
                for (var culture = CultureInfo.GetCultureInfo(cultureName); culture.Name != ""; culture = culture.Parent)
                {
                    var match = Languages.FirstOrDefault(l => l == culture.Name || CultureInfo.GetCultureInfo(l).Parent.Name == culture.Name);
                    if (match != null)
                    {
                        language = match;
                        break;
                    }
                }
            }
            catch (CultureNotFoundException)
            {
                NLogService.WriteLog("SettingsTools|SwitchLanguage: unknown culture " + cultureName);
            }

            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var old = dictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Lang/"));
            var dictionary = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Lang/{language}.xaml") };
            if (old != null)
                dictionaries[dictionaries.IndexOf(old)] = dictionary;
            else
                dictionaries.Add(dictionary);
            NLogService.WriteLog("SettingsTools|SwitchLanguage: " + cultureName + " => " + language);
        }

        public static int GetModifierKeysFromVirtualKey(int virtualKey)
        {
            return ModifierKeys.FirstOrDefault(m => m.virtualKey == virtualKey).modifier;
        }

        public static int GetVirtualKeyFromModifierKeys(int modifiers)
        {
            return ModifierKeys.FirstOrDefault(m => m.modifier == modifiers).virtualKey;
        }

        /// <summary>
        /// True when no program holds the combination as a global hotkey. Tab is not a system
        /// hotkey modifier, so only Alt, Ctrl and Shift take part in the probe.
        /// </summary>
        public static bool isShortcutCanbeRegister(int modifiers, int key)
        {
            return !HotKeyChecker.IsHotKeyRegistered((Keys)key, (KeyModifiers)(modifiers & 7));
        }
    }
}
