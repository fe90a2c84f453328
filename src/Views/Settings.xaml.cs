using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DepthTransformer.WindowHelper;

namespace DepthTransformer.Views
{
    /// <summary>
    /// The settings window: the 3D hotkey, the depth and the pop-out.
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Single shared window. It is cleared on close so the next Instance call recreates it,
        /// because a closed window cannot be reshown.
        /// </summary>
        private static Settings _settingsDialog;
        public static Settings Instance
        {
            get
            {
                if (_settingsDialog == null)
                {
                    _settingsDialog = new Settings();
                }
                return _settingsDialog;
            }
        }

        /// <summary>
        /// Called with 0 when the user starts recording a new hotkey, so the hotkeys do not fire,
        /// and with 1 once it is saved or the recording is cancelled.
        /// </summary>
        public Action<int> ShortcutSettingsChanged;

        private bool _recording;

        public Settings()
        {
            InitializeComponent();
            RestShortcut();
            ResetSpatialDepthBar();
            ResetPopOutOfTheScreenBar();
        }

        /// <summary>
        /// Shows the saved 3D hotkey, e.g. "Alt + D3".
        /// </summary>
        public void RestShortcut()
        {
            int modifiers = Properties.Settings.Default.StereoModifier;
            var parts = new List<string>();
            if ((modifiers & 2) != 0)
                parts.Add("Ctrl");
            if ((modifiers & 1) != 0)
                parts.Add("Alt");
            if ((modifiers & 4) != 0)
                parts.Add("Shift");
            parts.Add(KeyInterop.KeyFromVirtualKey(Properties.Settings.Default.StereoShortcutKey).ToString());
            ShortcutText.Text = string.Join(" + ", parts);
        }

        public void ResetSpatialDepthBar()
        {
            DepthBar.Value = Math.Round(Properties.Settings.Default.stereo_parax * 20) * 5;
        }

        public void ResetPopOutOfTheScreenBar()
        {
            PopOutBar.Value = Math.Round(Properties.Settings.Default.zero_panel * 20) * 5;
        }

        private void DepthBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The bars are set from the settings before the window is loaded; only the user's
            // moves are saved.
            float parax = (float)Math.Round(e.NewValue / 5) / 20;
            if (IsLoaded && parax != Properties.Settings.Default.stereo_parax)
            {
                Properties.Settings.Default.stereo_parax = parax;
                Properties.Settings.Default.Save();
                NLogService.WriteLog($"Settings|parax:{parax}");
            }
        }

        private void PopOutBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            float zeroPlane = (float)Math.Round(e.NewValue / 5) / 20;
            if (IsLoaded && zeroPlane != Properties.Settings.Default.zero_panel)
            {
                Properties.Settings.Default.zero_panel = zeroPlane;
                Properties.Settings.Default.Save();
                NLogService.WriteLog($"Settings|zero_plane:{zeroPlane}");
            }
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_recording)
            {
                _recording = true;
                ShortcutSettingsChanged?.Invoke(0);
            }
            ShortcutText.Text = "";
            ShortcutHint.SetResourceReference(TextBlock.TextProperty, "settings_press_new_hotkey");
        }

        /// <summary>
        /// While recording, the first key pressed with Alt or Ctrl becomes the 3D hotkey if no
        /// program holds it; Esc cancels.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_recording)
                return;
            e.Handled = true;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                StopRecording();
                return;
            }
            if (key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin)
                return;

            int modifiers = (int)(Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift));
            int vk_key = KeyInterop.VirtualKeyFromKey(key);
            // The same rule as MainWindow.Set3DHotkey.
            if ((modifiers != 1 && modifiers != 2 && modifiers != 9) || vk_key == 0)
            {
                ShortcutHint.SetResourceReference(TextBlock.TextProperty, "settings_hotkey_invalid");
                return;
            }
            if (!SettingsTools.isShortcutCanbeRegister(modifiers, vk_key))
            {
                ShortcutHint.SetResourceReference(TextBlock.TextProperty, "settings_hotkey_taken");
                return;
            }
            Properties.Settings.Default.StereoModifier = modifiers;
            Properties.Settings.Default.StereoShortcutKey = vk_key;
            Properties.Settings.Default.Save();
            NLogService.WriteLog($"Settings|3D hotkey: Modifier: {modifiers}, Key: {vk_key}");
            StopRecording();
        }

        private void StopRecording()
        {
            _recording = false;
            ShortcutHint.Text = "";
            RestShortcut();
            ShortcutSettingsChanged?.Invoke(1);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (_recording)
                StopRecording();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_recording)
                StopRecording();
            _settingsDialog = null;
        }
    }
}
