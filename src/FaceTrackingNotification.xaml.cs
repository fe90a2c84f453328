/*
 * Shows an always-on-top prompt near its owner window that reports a face tracking state as an
 * orange mark and a message. On creation the window is set to never take focus and to stay
 * topmost. Once loaded it is hidden from screen capture and shows the launch tip. Later states
 * arrive through UpdateNotifucation, which redraws only on a change.
 */
using DepthTransformer.WindowHelper;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DepthTransformer
{
    public partial class FaceTrackingNotification : Window
    {
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private const uint SWP_SHOWWINDOW = 0x0040;

        private struct STYLESTRUCT
        {
            public int StyleOld { get; set; }
            public int StyleNew { get; set; }
        }

        /// <summary>
        /// Starts at -99, so the first update with any other state redraws.
        /// </summary>
        private int faceTrackingState=-99;

        public FaceTrackingNotification()
        {
            InitializeComponent();
        }
        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            // Owner must be set before showing, since this reads Owner.Top.
            Top = this.Owner.Top + 5;
            IntPtr win = new WindowInteropHelper(this).Handle;
            int iStyle = User32.GetWindowLong(win, User32.GWL_EXSTYLE);
            // The tool-window style keeps the prompt off the taskbar and Alt+Tab, and no-activate
            // keeps focus in the owner.
            iStyle |= (User32.WS_EX_NOACTIVATE | User32.WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
            User32.SetWindowLong(win, User32.GWL_EXSTYLE, iStyle);
            // The zero position and size are ignored because of NOMOVE and NOSIZE; the call only
            // raises the window to topmost, applies the changed frame styles and shows it.
            User32.SetWindowPos(win, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr win = new WindowInteropHelper(this).Handle;
            User32.SetWindowDisplayAffinity(win, User32.WDA_EXCLUDEFROMCAPTURE);
            UpdateNotifucation(-1);
        }


        public void UpdateNotifucation(int current_state)
        {
            if (faceTrackingState != current_state)
            {
                // States -2 and 0 show the orange mark with no text; any unlisted state clears
                // both mark and text.
                switch (current_state)
                {
                    case -2:
                        this.Prompt_Mark.Background=Brushes.Orange;
                        this.Prompt.Text =string.Empty;
                        break;
                    case -1:
                        this.Prompt_Mark.Background = Brushes.Orange;
                        this.Prompt.Text = FindResource("tips_launch_eye_tracking").ToString();
                        break;
                    case 0:
                        this.Prompt_Mark.Background = Brushes.Orange;
                        this.Prompt.Text = "";
                        break;
                    case 1:
                        this.Prompt_Mark.Background = Brushes.Orange;
                        this.Prompt.Text = FindResource("msg_too_close_warning").ToString();
                        break;
                    case 2:
                        this.Prompt_Mark.Background =Brushes.Orange;
                        this.Prompt.Text = FindResource("msg_too_far_warning").ToString();
                        break;
                    default:
                        this.Prompt_Mark.Background = Brushes.Transparent;
                        this.Prompt.Text = string.Empty;
                        break;
                }
                faceTrackingState = current_state;
            }
        }
    }
}
