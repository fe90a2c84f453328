/*
 * Shows a short toast owned by the main window that fades from fully opaque to invisible over the
 * given seconds and then closes itself. When its native window is created, it is moved to the top
 * center of the screen holding the main window and hidden from screen capture. SetContent fills in
 * the text.
 */
using DepthTransformer.WindowHelper;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DepthTransformer
{
    public partial class MyMessageBox : Window
    {
        public MyMessageBox(double seconds = 1.5)
        {
            InitializeComponent();
            this.Owner = System.Windows.Application.Current.MainWindow;
            // The window closes when the fade ends, so by default it lasts about 1.5 seconds.
            DoubleAnimation da = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromSeconds(seconds)));
            da.Completed += OpacityAnimation_Completed;
            TIPS_BOX.BeginAnimation(OpacityProperty, da);
        }

        private void OpacityAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }


        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            UpdatePosition();
            IntPtr win = new WindowInteropHelper(this).Handle;
            User32.SetWindowDisplayAffinity(win, User32.WDA_EXCLUDEFROMCAPTURE);
        }
        public void SetContent(string content)
        {
            TIPS_TEXT.Text = content;
        }

        /// <summary>
        /// 更新MyMessageBox窗口的位置
        /// 根据当前主窗口所在的屏幕，将窗口定位到屏幕顶部中央
        /// </summary>
        private void UpdatePosition()
        {
            // 获取主窗口句柄
            IntPtr windowHandle = IntPtr.Zero;
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow != null)
            {
                var helper = new WindowInteropHelper(mainWindow);
                if (helper.Handle != IntPtr.Zero)
                {
                    windowHandle = helper.Handle;
                }
            }

            // 如果无法获取主窗口句柄，则退出
            if (windowHandle == IntPtr.Zero)
            {
                // Without a main window handle, the window keeps its XAML position.
                return;
            }

            // 获取主窗口所在的屏幕
            var screen = System.Windows.Forms.Screen.FromHandle(windowHandle);
            if (screen == null)
            {
                return;
            }

            // 获取屏幕的边界（屏幕分辨率）
            var screenBounds = screen.Bounds;
            var dpiScale = 1.0; // 默认缩放比例

            // 获取窗口对应的 DPI 缩放比例
            var nVhandle = new WindowInteropHelper(this).Handle;
            if (nVhandle != IntPtr.Zero)
            {
                var source = HwndSource.FromHwnd(nVhandle);
                if (source?.CompositionTarget != null)
                {
                    // M11 is logical units per device pixel, e.g. 1/1.5 ≈ 0.667 at 150% scaling;
                    // it stays 1.0 if the source is not ready.
                    dpiScale = source.CompositionTarget.TransformFromDevice.M11;
                }
            }

            // 计算窗口在屏幕中央的新位置（将WPF的逻辑像素转换为物理像素）
            var windowWidth = this.Width / dpiScale; // 使用逻辑宽度
            // Trace at 150%: width 300 becomes 450 device pixels, and on a 1920-wide screen at X 0
            // the left edge is (1920 - 450) / 2 = 735, set back as about 490 logical units.
            var newLeft = screenBounds.X + (screenBounds.Width - windowWidth) / 2;
            var newTop = screenBounds.Y + 20; // 屏幕顶部偏移20像素

            // 将物理坐标转换为WPF窗口所需的逻辑坐标
            this.Left = newLeft * dpiScale;
            this.Top = newTop * dpiScale;
        }
    }
}
