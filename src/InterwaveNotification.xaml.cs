/*
 * Shows a brief notice naming the mode that was just switched to, then closes itself. The
 * constructor picks the icon and localized text from the status code and starts a 1.5-second fade;
 * when the fade completes, the window closes. When the native window is created, UpdatePosition
 * centers the notice near the top of the main window's screen, and styles make it click-through
 * and topmost. Once loaded, it is hidden from screen capture.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Forms;
using DepthTransformer.WindowHelper;

namespace DepthTransformer
{
    /// <summary>
    /// InterwaveNotification.xaml 的交互逻辑
    /// </summary>
    public partial class InterwaveNotification : Window
    {
        public InterwaveNotification(int InterWaveStatus)
        {
            InitializeComponent();
            // Fades the tips box from opaque to invisible over 1.5 seconds, and the window lasts
            // only that long because the completion handler closes it.
            var notificationDoubleAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.5));
            notificationDoubleAnimation.Completed += OpacityAnimation_Completed;
            NOTIFICATION_TIPS_BOX.BeginAnimation(OpacityProperty, notificationDoubleAnimation);

            // Status 1 selects the side-by-side 3D icon and text, and status 2 selects the
            // 2D-to-3D AI icon and text. Any other value leaves the image and text as set in
            // markup. FindResource throws if a string key is missing.
            if (InterWaveStatus == 1)
            {
                NOTIFICATION_IMAGE.Source = new BitmapImage(new Uri($"pack://application:,,,/Themes/images/icon_3d_sbs.png"));
                NOTIFICATION_TEXT.Text = FindResource("tips_3d_mode").ToString();
            }
            else if (InterWaveStatus == 2)
            {
                NOTIFICATION_IMAGE.Source = new BitmapImage(new Uri($"pack://application:,,,/Themes/images/icon_2D-3D.png"));
                NOTIFICATION_TEXT.Text = FindResource("tips_ai_mode").ToString();

            }
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);
            // Excludes the window from screen capture, so screenshots and recordings of the
            // display leave the notice out.
            User32.SetWindowDisplayAffinity(wndHelper.Handle, (uint)User32.DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 更新窗口位置（主窗口所在屏幕顶部）
            UpdatePosition();

            // 设置窗口样式
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            // ORs into the existing extended style rather than replacing it: the window never
            // activates, has no taskbar button, and passes mouse input to the windows below.
            int exStyle = User32.GetWindowLong(hWnd, User32.GWL_EXSTYLE);
            exStyle |= User32.WS_EX_NOACTIVATE | User32.WS_EX_TOOLWINDOW | User32.WS_EX_TRANSPARENT;
            User32.SetWindowLong(hWnd, User32.GWL_EXSTYLE, exStyle);

            // Moves the window into the topmost band without moving, resizing or activating it,
            // and SWP_FRAMECHANGED applies the new styles.
            User32.SetWindowPos(hWnd,
            User32.HWND_TOPMOST,
            0, 0, 0, 0,
            User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | User32.SWP_FRAMECHANGED | User32.SWP_SHOWWINDOW);
        }

        /// <summary>
        /// Works in device pixels and converts to WPF units at the end. Example: at 150% scaling
        /// M11 is about 0.667, so a 300-unit window is 450 pixels. On a 1920-pixel screen at X=0,
        /// left is (1920-450)/2 = 735 pixels, set as 490 units, and top is 70 pixels, about 46.7
        /// units.
        /// </summary>
        private void UpdatePosition()
        {
            IntPtr screenHandle = IntPtr.Zero;
            if (System.Windows.Application.Current.MainWindow != null)
            {
                var helper = new WindowInteropHelper(System.Windows.Application.Current.MainWindow);
                if (helper.Handle != IntPtr.Zero)
                {
                    screenHandle =helper.Handle;
                }
            }

            // Without a main window handle there is no screen to place against, so the window
            // keeps its default position.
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
                    // TransformFromDevice maps pixels to units, so M11 is the inverse of the
                    // horizontal DPI scale.
                    scaleFactor = source.CompositionTarget.TransformFromDevice.M11;
                }
            }

            // 计算逻辑分辨率（考虑DPI缩放）
            double logicalWidth = this.Width / scaleFactor;

            // 计算水平居中位置
            double leftWidth = bounds.X + (bounds.Width - logicalWidth) / 2;

            // 垂直位置：屏幕顶部+70
            int topHeight = bounds.Y + 50 + 20; 

            this.Left = leftWidth * scaleFactor;
            this.Top = topHeight * scaleFactor;
        }



    }
}
