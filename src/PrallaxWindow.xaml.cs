/*
 * Shows a transient, click-through overlay with two slider readings, reused as one shared
 * instance. Each UpdateProgress call shows the window, owned by the given window, writes the
 * values, and restarts a 3-second timer. When the timer runs out, the CloseAnimation storyboard
 * fades Container, and its completion closes the window. Closing clears the instance, so the next
 * Instance access builds a fresh window.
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
    public partial class PrallaxWindow : Window
    {
        /// <summary>
        /// Shared instance; Window_Closed sets it back to null because a closed WPF window cannot
        /// be shown again.
        /// </summary>
        private static PrallaxWindow _PrallaxWindowDialog;
        public static PrallaxWindow Instance
        {
            get
            {
                if (_PrallaxWindowDialog == null)
                {
                    _PrallaxWindowDialog = new PrallaxWindow();
                }
                return _PrallaxWindowDialog;
            }
        }

        /// <summary>
        /// Guards the pending hide timer. It is replaced on each show, so only the most recent
        /// timer can start the fade.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


        public PrallaxWindow()
        {
            InitializeComponent();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 更新窗口位置（主窗口所在屏幕顶部）
            UpdatePosition();

            // 设置窗口样式
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            // Adds no-activate, tool-window and transparent styles to the existing ones, so the
            // overlay never takes focus, has no taskbar button and lets clicks through.
            // SetWindowPos then makes it topmost and applies the frame change.
            int exStyle = User32.GetWindowLong(hWnd, User32.GWL_EXSTYLE);
            exStyle |= User32.WS_EX_NOACTIVATE | User32.WS_EX_TOOLWINDOW | User32.WS_EX_TRANSPARENT;
            User32.SetWindowLong(hWnd, User32.GWL_EXSTYLE, exStyle);
            User32.SetWindowPos(hWnd, User32.HWND_TOPMOST, 0, 0, 0, 0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | User32.SWP_FRAMECHANGED | User32.SWP_SHOWWINDOW);
        }

        /// <summary>
        /// value drives the parallax slider and its label, and value2 drives the zero-plane slider
        /// and its label. Showing comes first, so every update restarts the hide timer.
        /// </summary>
        public void UpdateProgress(Window window, int value, int value2)
        {
            ShowMessage(window);

            Left_parax_intensity.Value = value;
            Left_parax_value.Text = value.ToString();

            Left_zero_plane_intensity.Value = value2;
            Left_zero_plane_value.Text = value2.ToString();
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }

        private void ShowMessage(Window window)
        {
            // Cancelling first means several updates within 3 seconds keep the overlay up until 3
            // seconds after the last one.
            CancelPreviousOperation();
            // Restores full opacity, so a window caught mid-fade becomes visible again.
            Container.Opacity = 1;
            this.Owner = window;
            this.Show();
            // The continuation runs off the UI thread, hence the dispatcher call. A delay
            // cancelled by a newer call is skipped, so an old timer cannot hide a fresh update.
            Task.Delay(3000, _cancellationTokenSource.Token).ContinueWith((t) =>
            {
                if (!t.IsCanceled)
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var closeAnimation = (Storyboard)this.Resources["CloseAnimation"];
                        // Passing true makes the storyboard controllable, which the Stop call in
                        // CancelPreviousOperation needs.
                        closeAnimation.Begin(Container, true);
                    }));
                }
            });
        }

        private void CancelPreviousOperation()
        {
            // Cancels the token captured by the previous delay, then creates a fresh source for
            // the next one.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            var closeAnimation = (Storyboard)this.Resources["CloseAnimation"];
            closeAnimation.Stop(Container);
        }


        /// <summary>
        /// End of the fade: closing raises Window_Closed, which drops the shared instance.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _PrallaxWindowDialog = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);
            User32.SetWindowDisplayAffinity(wndHelper.Handle, (uint)User32.DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
        }

        /// <summary>
        /// Centers the window horizontally on the main window's screen in device pixels, puts its
        /// top 20 pixels below the screen edge, then converts with M11. Example: at 125% scaling
        /// M11 is 0.8, so a 400-unit window is 500 pixels. On a 2560-pixel screen at X=0, left is
        /// 1030 pixels, set as 824 units, and top is 16 units.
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
                    scaleFactor = source.CompositionTarget.TransformFromDevice.M11;
                }
            }

            // 计算逻辑分辨率（考虑DPI缩放）
            double logicalWidth = this.Width / scaleFactor;

            // 计算水平居中位置
            double leftWidth = bounds.X + (bounds.Width - logicalWidth) / 2;

            // 垂直位置：屏幕顶部+20
            int topHeight = bounds.Y + 20;

            this.Left = leftWidth * scaleFactor;
            this.Top = topHeight * scaleFactor;
        }
    }
}
