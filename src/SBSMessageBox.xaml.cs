/*
 * Shows a transient, click-through overlay across the top of the main window's screen, mirroring
 * two slider readings on its left and right halves. Instance gives one shared window.
 * UpdateProgress shows it, owned by the caller, writes the values, and restarts a 3-second timer.
 * Unless a later call cancels that timer, it starts the CloseAnimation storyboard on Container,
 * whose completion closes the window. Closing clears the instance, so the next access creates a
 * new one.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using DepthTransformer.WindowHelper;


namespace DepthTransformer
{
    public partial class SBSMessageBox : Window
    {
        /// <summary>
        /// Lazily created shared instance, reset to null once the window closes, since a closed
        /// window cannot be reopened.
        /// </summary>
        private static SBSMessageBox _SBSMessageBoxDialog;
        public static SBSMessageBox Instance
        {
            get
            {
                if (_SBSMessageBoxDialog == null)
                {
                    _SBSMessageBoxDialog = new SBSMessageBox();
                }
                return _SBSMessageBoxDialog;
            }
        }

        /// <summary>
        /// Token for the pending hide timer. It is replaced on every show, so a superseded timer
        /// sees itself cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


        public SBSMessageBox()
        {
            InitializeComponent();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 更新窗口位置（主窗口所在屏幕顶部）
            UpdatePosition();

            // 设置窗口样式
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            // Keeps the existing extended styles and adds no-activate, tool-window and
            // transparent, so the bar never takes focus, stays out of the taskbar and passes
            // clicks through. SetWindowPos then makes it topmost without moving or resizing it.
            int exStyle = User32.GetWindowLong(hWnd, User32.GWL_EXSTYLE);
            exStyle |= User32.WS_EX_NOACTIVATE | User32.WS_EX_TOOLWINDOW | User32.WS_EX_TRANSPARENT;
            User32.SetWindowLong(hWnd, User32.GWL_EXSTYLE, exStyle);
            User32.SetWindowPos(hWnd, User32.HWND_TOPMOST, 0, 0, 0, 0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | User32.SWP_FRAMECHANGED | User32.SWP_SHOWWINDOW);
        }

        /// <summary>
        /// Each value goes to both the left and right copies of its slider and label, so the two
        /// halves always show the same numbers.
        /// </summary>
        public void UpdateProgress(Window window, int value, int value2)
        {
            ShowMessage(window);

            Left_parax_intensity.Value = value;
            Right_parax_intensity.Value = value;
            Left_parax_value.Text = value.ToString();
            Right_parax_value.Text = value.ToString();

            Left_zero_plane_intensity.Value = value2;
            Left_zero_plane_value.Text = value2.ToString();

            Right_zero_plane_intensity.Value = value2;
            Right_zero_plane_value.Text = value2.ToString();
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }

        private void ShowMessage(Window window)
        {
            // Stops any pending timer and running fade before showing again. Without this, an
            // older timer could fade out a fresh update.
            CancelPreviousOperation();
            // Restores full opacity in case the window was caught mid-fade.
            Container.Opacity = 1;
            this.Owner = window;
            this.Show();
            // The continuation runs on a pool thread, so the storyboard is started through the
            // dispatcher. A cancelled delay does nothing.
            Task.Delay(3000, _cancellationTokenSource.Token).ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var closeAnimation = (Storyboard)this.Resources["CloseAnimation"];
                        // Starts the storyboard as controllable, so CancelPreviousOperation can
                        // Stop it on Container.
                        closeAnimation.Begin(Container, true);
                    }));
                }
            });
        }

        private void CancelPreviousOperation()
        {
            // Cancelling marks the previous delay as cancelled, and the new source guards the next
            // delay.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            var closeAnimation = (Storyboard)this.Resources["CloseAnimation"];
            closeAnimation.Stop(Container);
        }


        /// <summary>
        /// The fade has finished, so the window closes and Window_Closed releases the instance.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _SBSMessageBoxDialog = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);
            // Excludes the bar from screen capture.
            User32.SetWindowDisplayAffinity(wndHelper.Handle, (uint)User32.DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
        }

        /// <summary>
        /// Spans the whole screen width from the screen's top-left corner instead of centering.
        /// Bounds are in device pixels, and M11 converts them to units. Example: a 2560-pixel
        /// screen at X=1920 with 125% scaling (M11 0.8) gives Left 1536, Top 0 and Width 2048.
        /// </summary>
        private void UpdatePosition()
        {
            IntPtr screenHandle = IntPtr.Zero;
            if (System.Windows.Application.Current.MainWindow != null)
            {
                var helper = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);
                if (helper.Handle != IntPtr.Zero)
                {
                    screenHandle = helper.Handle;
                }
            }

            // With no main window handle there is no screen to match, so position and width stay
            // as they were.
            if (screenHandle == IntPtr.Zero)
            {
                return;
            }
            var currentScreen = Screen.FromHandle(screenHandle);
            if (currentScreen == null) return;

            // 获取当前屏幕的缩放比例
            var bounds = currentScreen.Bounds;
            double scaleFactor = 1.0;

            // 尝试从当前窗口获取DPI信息
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                var source = HwndSource.FromHwnd(windowHandle);
                if (source?.CompositionTarget != null)
                {
                    // Stays 1.0 when this window has no handle or composition target, in which
                    // case pixel values are used directly as units.
                    scaleFactor = source.CompositionTarget.TransformFromDevice.M11;
                }
            }

            // 计算逻辑分辨率（考虑DPI缩放）
            double logicalWidth = bounds.Width;
            int leftWidth = bounds.X;
            int topHeight = bounds.Y;

            this.Left = leftWidth * scaleFactor;
            this.Top = topHeight * scaleFactor;
            this.Width = logicalWidth * scaleFactor;
        }
    }
}
