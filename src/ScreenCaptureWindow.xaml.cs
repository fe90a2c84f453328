/*
 * Hosts a topmost, click-through overlay window that is placed over the main window's monitor and
 * shows a composition visual driven by a BasicSampleApplication that captures either one target
 * window or a monitor. The constructors store the compositor, root visual and sample.
 * Window_SourceInitialized sets the window styles and position, and Window_Loaded attaches a style
 * hook, binds the composition target, starts capture and records the start time. Events that the
 * sample raises on the local publisher are marshalled to the dispatcher, where they switch the
 * interwave type or restart capture after an error. Closing goes through CloseCaptureWindow, which
 * waits until the window is loaded. Window_Closing then tears down capture and composition and
 * reports usage data, and Window_Closed shows a notification.
 */
using DepthTransformer.Composition.WindowsRuntimeHelpers;
using DepthTransformer.EventBus;
using DepthTransformer.CaptureSampleCore;
using DepthTransformer.Properties;
using DepthTransformer.WindowHelper;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using Size = System.Drawing.Size;
using Timer = System.Timers.Timer;
using Windows.UI.Composition;
using System.Windows.Threading;
using System.Windows.Controls;

namespace DepthTransformer
{
    /// <summary>
    /// Interaction logic for ScreenCaptureWindow.xaml
    /// </summary>
    public partial class ScreenCaptureWindow : Window
    {
        /// <summary>
        /// Passed to MonitorFromWindow so that a main window lying off every monitor still resolves
        /// to the nearest one instead of a null handle.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;


        /// <summary>
        /// Assigned in Window_Loaded; InitComposition and the display affinity call both need it,
        /// so they run only after that assignment.
        /// </summary>
        public IntPtr _captureHwnd;
        Compositor _compositor;
        CompositionTarget _windowTarget;
        ContainerVisual _rootVisual;
        BasicSampleApplication _sample;

        private LocalEventPublisher _localPublisher;
        private LocalEventPublisher _eventPublisher;
        /// <summary>
        /// Non-zero only when the window comes from the second constructor; it makes Window_Loaded
        /// and the error retry capture that window instead of a monitor.
        /// </summary>
        private IntPtr _fullscreenHwnd;
        /// <summary>
        /// Stays zero when there is no main window or its handle does not exist yet;
        /// UpdateFullScreenPosition and GetMonitorFromWindow then return early, so no monitor
        /// capture starts.
        /// </summary>
        private IntPtr _mainHwnd = IntPtr.Zero;
        /// <summary>
        /// _isInitialized is set once loading has finished and capture has started;
        /// CloseCaptureWindow uses it to decide between closing now and deferring.
        /// </summary>
        private volatile bool _isInitialized;
        /// <summary>
        /// Once set, later CloseCaptureWindow calls return at once, so the close sequence runs at
        /// most once through that path.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Unix seconds; Window_Closing subtracts this from its own timestamp to get the session
        /// duration.
        /// </summary>
        private long interwaveStartTime;
        private long interwaveEndTime;

        /// <summary>
        /// Records a close request made before loading finished; Window_Loaded checks it as its
        /// final step.
        /// </summary>
        private volatile bool _deferredClose;

        /// <summary>
        /// Used for monitor or desktop capture, because _fullscreenHwnd stays zero.
        /// </summary>
        public ScreenCaptureWindow(Compositor compositor, ContainerVisual rootVisual,BasicSampleApplication sample)
        {
            InitializeComponent();
           
            {
                // Ownership is set only when the main window already has a handle, so the overlay
                // stays above its owner and closes with it.
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    var helper = new WindowInteropHelper(mainWindow);
                    var hwnd = helper.Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        _mainHwnd = hwnd;
                        Owner = mainWindow;
                    }
                }
            }

            // This publisher is handed to the sample in InitComposition; whatever the sample
            // raises on it arrives in LocalCustomEventProc.
            _localPublisher = new LocalEventPublisher();
            _localPublisher.MsgEventHandler += LocalCustomEventProc;

            _compositor = compositor;
            _sample = sample;
            _rootVisual = rootVisual;
           
            NLogService.WriteLog("ScreenCaptureWindow:" + Title);
        }

        /// <summary>
        /// Same setup as the other constructor, but it also records the window to capture.
        /// </summary>
        public ScreenCaptureWindow(Compositor compositor, ContainerVisual rootVisual, BasicSampleApplication sample,IntPtr hwnd)
        {
            InitializeComponent();
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    var helper = new WindowInteropHelper(mainWindow);
                    var hwnd1 = helper.Handle;
                    if (hwnd1 != IntPtr.Zero)
                    {
                        _mainHwnd = hwnd1;
                        Owner = mainWindow;
                    }
                }
            }
            _localPublisher = new LocalEventPublisher();
            _localPublisher.MsgEventHandler += LocalCustomEventProc;

            _compositor = compositor;
            _sample = sample;
            _rootVisual = rootVisual;
            _fullscreenHwnd = hwnd;
        }


        public void FlipInterWaveType()
        {
            _sample?.FlipInterWaveType();
        }

        /// <summary>
        /// The global type is written first, because later StartCapture paths read it back when
        /// they call SetInterwaveStatus.
        /// </summary>
        public void ResetCurrentInterwaveType(LocalEnumeration.InterWaveType type)
        {
            GlobalStatusManager.instance._iInterWaveType = type;
            _sample?.ResetCurrentInterwaveStatus(type);
        }

        public void CloseCaptureWindow()
        {
            if (_isClosing) return;
            _isClosing = true;
            
            // Before Window_Loaded finishes, the capture and composition objects are not yet set
            // up, so the close is only flagged and Window_Loaded performs it.
            if (!_isInitialized)
            {
                _deferredClose = true;
                return;
            }
            
            ExecuteClose();
        }

        private void OnLoadedClose(object sender, RoutedEventArgs e)
        {
            this.Loaded -= OnLoadedClose;
            _isInitialized = true;
            
            if (_deferredClose)
            {
                ExecuteClose();
            }
        }
        
        /// <summary>
        /// Capture is stopped and the handler detached before Close, so that no further sample
        /// events are queued on the dispatcher while the window tears down.
        /// </summary>
        private void ExecuteClose()
        {
            StopCapture();
            
            if (_localPublisher != null)
            {
                _localPublisher.MsgEventHandler -= LocalCustomEventProc;
                _localPublisher = null;
            }
            
            Close();
        }

        /// <summary>
        /// Adds the step to the saved stereo_parax and snaps it to a 0.05 grid. Example: 0.30 +
        /// 0.05 gives 0.35, which is 7 steps, so it stays 0.35. 0.98 + 0.05 gives 1.03, which
        /// rounds to 21 steps (1.05) and is clamped to 1.0. 0.05 - 0.05 gives 0, which is clamped
        /// up to 0.05.
        /// </summary>
        public void SetParax(float value)
        {
            // 获取当前的stero_parax值
            float currentParax = Settings.Default.stereo_parax;

            currentParax = currentParax + value;
            // 限制新值范围在0.05到1之间
            currentParax = (float)(Math.Round((currentParax / 0.05f), MidpointRounding.AwayFromZero) * 0.05f);
            currentParax = Math.Max(Math.Min(currentParax, 1.0f), 0.05f);
            // Snapping once more on whole twentieths removes float error left by the multiply, so
            // the value saved and logged is an exact grid step such as 0.35.
            currentParax = (float)Math.Round(currentParax * 20) / 20;
            
            // 保存新的stero_parax值
            Settings.Default.stereo_parax = currentParax;
            Settings.Default.Save();

            // The zero plane is read and normalised the same way, but within 0 to 1; it is not
            // saved back.
            float zero_plane = Settings.Default.zero_panel;
            zero_plane = (float)(Math.Round((zero_plane / 0.05f), MidpointRounding.AwayFromZero) * 0.05f);
            zero_plane = Math.Max(Math.Min(zero_plane, 1.0f), 0.00f);
            zero_plane = (float)Math.Round(zero_plane * 20) / 20;

            // The sample always receives both values together, so the zero plane has to be
            // recomputed here as well.
            _sample?.SetParax(currentParax, zero_plane);

            // 使用Dispatcher确保在UI线程上显示通知
            this.Dispatcher.InvokeAsync(() =>
            {
                // Shown as integer percentages; the cast truncates instead of rounding.
                int showStereoIntensity = (int)(currentParax * 100);
                int showZeroPlane = (int)(zero_plane * 100);
                SBSMessageBox.Instance.UpdateProgress(this, showStereoIntensity, showZeroPlane);
            });

            NLogService.WriteLog($"parax:{currentParax}");
        }

        /// <summary>
        /// Mirror of SetParax with the roles swapped: this value may reach 0, for example 0.00 -
        /// 0.05 gives -1 step, which is clamped to 0. The parax is only re-read and normalised.
        /// </summary>
        public void SetZeroPlane(float value)
        {
            // 获取当前的zero_panel值
            float currentZeroPanel = Settings.Default.zero_panel;

            currentZeroPanel = currentZeroPanel + value;
            // 限制新值范围在0到1之间
            currentZeroPanel = (float)(Math.Round((currentZeroPanel / 0.05f), MidpointRounding.AwayFromZero) * 0.05f);
            currentZeroPanel = Math.Max(Math.Min(currentZeroPanel, 1.0f), 0.00f);
            currentZeroPanel = (float)Math.Round(currentZeroPanel * 20) / 20;
            
            // 保存新的zero_panel值
            Settings.Default.zero_panel = currentZeroPanel;
            Settings.Default.Save();

            float parax = Settings.Default.stereo_parax;
            parax = (float)(Math.Round((parax / 0.05f), MidpointRounding.AwayFromZero) * 0.05f);
            parax = Math.Max(Math.Min(parax, 1.0f), 0.05f);
            parax = (float)Math.Round(parax * 20) / 20;

            _sample?.SetParax(parax, currentZeroPanel);

            // 使用Dispatcher确保在UI线程上显示通知
            this.Dispatcher.InvokeAsync(() =>
            {
                int showStereoIntensity = (int)(parax * 100);
                int showZeroPlane = (int)(currentZeroPanel * 100);
                SBSMessageBox.Instance.UpdateProgress(this, showStereoIntensity, showZeroPlane);
            });

            NLogService.WriteLog($"zero_plane:{currentZeroPanel}");
        }

        /// <summary>
        /// Runs once the HWND exists. WS_EX_TRANSPARENT lets mouse input pass through to the
        /// windows below, WS_EX_NOACTIVATE keeps focus from moving here, and WS_EX_TOOLWINDOW keeps
        /// the window off the taskbar.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 获取窗口句柄
            var hwnd = new WindowInteropHelper(this).Handle;
            // 添加扩展样式
            int exStyle = User32.GetWindowLong(hwnd, User32.GWL_EXSTYLE);
            exStyle |= User32.WS_EX_TRANSPARENT | User32.WS_EX_NOACTIVATE | User32.WS_EX_TOOLWINDOW;
            User32.SetWindowLong(hwnd, User32.GWL_EXSTYLE, exStyle);
            
            // 使用P/Invoke设置位置
            UpdateFullScreenPosition();
            // 保持窗口置顶
            User32.SetWindowPos(hwnd, User32.HWND_TOPMOST, 0, 0, 0, 0, 
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_NOACTIVATE | User32.SWP_FRAMECHANGED | User32.SWP_SHOWWINDOW);
         }

        /// <summary>
        /// The style hook is attached first so that later style changes keep the overlay flags.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(ChildHwndHook);

            var interopHelper = new WindowInteropHelper(this);
            _captureHwnd = interopHelper.Handle;

            // Leaves this overlay out of screen captures, so a monitor capture does not pick up
            // its own output.
            User32.SetWindowDisplayAffinity(_captureHwnd, User32.WDA_EXCLUDEFROMCAPTURE);
            // Composition must be set up before capture, because it hands the event bus to the
            // sample and places the sample's visual in the tree.
            InitComposition();
            if (_fullscreenHwnd != IntPtr.Zero)
            {
                StartCapture(_fullscreenHwnd);
            }
            else
            {
                StartCapture();
            }

            // 获取当前时间
            interwaveStartTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Stored as percentages at session start; Window_Closing records the matching end
            // values.
            int showStereoIntensity = (int)(Settings.Default.stereo_parax * 100);
            int showZeroPlane = (int)(Settings.Default.zero_panel * 100);
            UserData.Instance.SetDepthIntensityStart(showStereoIntensity, showZeroPlane);

            // The flag is set only after capture has started, so a deferred close always follows a
            // complete start.
            _isInitialized = true;
            NLogService.WriteLog("ScreenCaptureWindow loaded");
            
            // 检查是否有延迟的关闭请求
            if (_deferredClose)
            {
                ExecuteClose();
            }
        }
        /// <summary>
        /// Whenever the extended style is about to change, the new style is rewritten to keep the
        /// layered, non-activating and transparent bits, so nothing can turn off click-through
        /// after startup.
        /// </summary>
        private IntPtr ChildHwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_STYLECHANGING = 0x007C;
            const int GWL_EXSTYLE = -20;
            const int WS_EX_LAYERED = 0x00080000;
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_NOACTIVATE = 0x08000000;

            if (msg == WM_STYLECHANGING && (long)wParam == GWL_EXSTYLE)
            {
                // The message's lParam points to a STYLESTRUCT that is changed in place and
                // written back before the change is applied.
                STYLESTRUCT styles = (STYLESTRUCT)Marshal.PtrToStructure(lParam, typeof(STYLESTRUCT));

                styles.StyleNew |= WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;

                Marshal.StructureToPtr(styles, lParam, false);
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The second argument requests a topmost target, so the composition visual is drawn above
        /// the window's own WPF content.
        /// </summary>
        private void InitComposition()
        {
            _windowTarget = _compositor.CreateDesktopWindowTarget(_captureHwnd, true);

            _windowTarget.Root = _rootVisual;

            _sample.SetEventBus(_localPublisher);
            // The sample's visual is inserted at the top of the root's children, so it draws above
            // any earlier children.
            _rootVisual.Children.InsertAtTop(_sample.Visual);
        }

        private void StartHwndCapture(IntPtr hwnd)
        {
            // Window capture is attempted only when Platform.IsWindows11 is true; otherwise only
            // an error is logged and no capture starts.
            if (Platform.IsWindows11())
            {
                var item = CaptureHelper.CreateItemForWindow(hwnd);
                if (item != null)
                {
                    // When the captured window goes away, the item closes and capture is stopped.
                    item.Closed += (s, a) => { StopCapture(); };
                    // The current interwave type is pushed before capture starts, so the first
                    // frames use it.
                    _sample?.SetInterwaveStatus(GlobalStatusManager.instance._iInterWaveType);
                    _sample?.StartCapture(item);
                }
            }
            else
            {
                NLogService.WriteLog("ERROR:屏幕捕获功能需要Windows 11版本");
            }
        }

        /// <summary>
        /// Same pattern as StartHwndCapture, but for a monitor handle and without the OS check.
        /// </summary>
        private void StartHmonCapture(IntPtr hmon)
        {
            var item = CaptureHelper.CreateItemForMonitor(hmon);
            if (item != null)
            {
                item.Closed += (s, a) =>
                {
                    NLogService.WriteLog("Hmon item closed!");
                    StopCapture();
                };

                NLogService.WriteLog($"===monitor info[name:{item.DisplayName},size:{item.Size.Width}*{item.Size.Height}]===");
                _sample?.SetInterwaveStatus(GlobalStatusManager.instance._iInterWaveType);
                _sample?.StartCapture(item);
            }
        }

         /// <summary>
         /// Returns silently, with no capture, when the main window's monitor cannot be resolved.
         /// </summary>
         private void StartPrimaryMonitorCapture()
         {
             var monitor = GetMonitorFromWindow();
             if (monitor == null)
                 return;
             StartHmonCapture(monitor.Hmon);
         }

        /// <summary>
        /// When IsSupportWGCAndSupportBorderRequired returns true, the monitor under the main
        /// window is captured through a capture item; otherwise the sample starts its own
        /// parameterless capture.
        /// </summary>
        private void StartCapture()
        {
            if(IsSupportWGCAndSupportBorderRequired())
            {
                StartPrimaryMonitorCapture();
                NLogService.WriteLog("ScreenCaptureWindow Started");
            }else{
                //桌面应用,无WBI
                _sample?.SetInterwaveStatus(GlobalStatusManager.instance._iInterWaveType);
                _sample?.StartCapture();
            }
            
        }

        private void StartCapture(IntPtr hwnd)
        {
            StartHwndCapture(hwnd);
        }

        private void StopCapture()
        {
            _sample?.StopCapture();
        }

        /// <summary>
        /// The handler is detached again here because Close may be reached without passing through
        /// ExecuteClose.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_localPublisher != null)
            {
                _localPublisher.MsgEventHandler -= LocalCustomEventProc;
                _localPublisher = null;
            }

            // A notification is shown with 1 for side-by-side and 0 otherwise. It is owned by the
            // main window because this window has already closed.
            if (GlobalStatusManager.Instance._iInterWaveType == LocalEnumeration.InterWaveType.InterWave_SBS)
            {
                var guide = new InterwaveNotification(1)
                {
                    Owner = Application.Current.MainWindow
                };
                guide.Show();
            }
            else
            {
                var guide = new InterwaveNotification(0)
                {
                    Owner = Application.Current.MainWindow
                };
                guide.Show();
            }

            NLogService.WriteLog("ScreenCaptureWindow Closed");
        }

        private void CreateFaceTrackingNotification()
        {
        }

        /// <summary>
        /// Unlike Window_Closed, the notification here is owned by this overlay.
        /// </summary>
        private void ShowInterwaveNotify(int interwaveState)
        {
            var guide = new InterwaveNotification(interwaveState)
            {
                Owner = this
            };
            guide.Show();
            NLogService.WriteLog($"交织类型改变:{interwaveState}；1为sbs,2为ai");
        }

        /// <summary>
        /// Events can be raised off the UI thread, so all handling is queued on the dispatcher. For
        /// InterWaveStatusChanged, value 1 sets the global type and tells the main window, value 2
        /// sets it and shows a notification, and any other value is ignored.
        /// </summary>
        private void LocalCustomEventProc(object sender, LocalEventArgs customEventArgs)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                if (customEventArgs.key == "InterWaveStatusChanged")
                {
                    if (customEventArgs.value == 1)
                    {
                        GlobalStatusManager.Instance._iInterWaveType = (DepthTransformer.EventBus.LocalEnumeration.InterWaveType)customEventArgs.value;
                        var mainWindow = Application.Current.Windows.Cast<System.Windows.Window>().FirstOrDefault(window => window is MainWindow);
                        if (mainWindow != null)
                        {
                            (mainWindow as MainWindow)?.GlobalOpen_Notify_callback(0);
                        }
                    }
                    else if (customEventArgs.value == 2)
                    {
                        GlobalStatusManager.Instance._iInterWaveType = (DepthTransformer.EventBus.LocalEnumeration.InterWaveType)customEventArgs.value;
                        ShowInterwaveNotify(customEventArgs.value);
                    }
                }
                else if (customEventArgs.key == "StartInterWave_error")
                {
                    NLogService.WriteLog($"MainWindow|InterWaveType:交织开启失败，准备重试");
                    
                    // The retry runs only while the window is loaded. It resets the sample's
                    // device and then repeats the same window or monitor choice that Window_Loaded
                    // made.
                    if (this.IsLoaded)
                    {
                        _sample?.ResetDevice();
                        if (_fullscreenHwnd != IntPtr.Zero)
                        {
                            StartCapture(_fullscreenHwnd);
                        }
                        else
                        {
                            StartCapture();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Teardown order matters: the hook is removed, capture is stopped and the sample is
        /// detached from the bus. The target's root is then cleared before the target is disposed,
        /// and the visual tree is emptied.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var source = (HwndSource)PresentationSource.FromVisual(this);
            source.RemoveHook(ChildHwndHook);

            _sample?.StopCapture();
            _sample?.SetEventBus(null);
            if (_windowTarget != null)
            {
                _windowTarget.Root = null;
                _windowTarget?.Dispose();
                _windowTarget = null;
            }

            _rootVisual?.Children.RemoveAll();
            _rootVisual = null;

            _compositor = null;
            _sample = null;

            interwaveEndTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long interwaveDuration = interwaveEndTime - interwaveStartTime;
            // Clamped at zero in case the clock went backwards; for example, a start of 1000 and
            // an end of 1300 give 300 seconds.
            interwaveDuration = interwaveDuration > 0 ? interwaveDuration : 0;

            UserData.Instance.SetDuration(interwaveDuration);
            int showStereoIntensity = (int)(Settings.Default.stereo_parax * 100);
            int showZeroPlane = (int)(Settings.Default.zero_panel * 100);
            UserData.Instance.SetDepthIntensityEnd(showStereoIntensity, showZeroPlane);
            NLogService.WriteLog("状态跟踪:" + "保存数据:" + UserData.Instance.ToCSV() + "\n");

            // 发送报告
            _ = Task.Run(async () =>
            {
                try
                {
                    await UserData.Instance.Report();
                    NLogService.WriteLog("UserData report successed");
                }
                catch (Exception ex)
                {
                    NLogService.WriteLog("UserData report failed: " + ex.Message);
                }
            });

            NLogService.WriteLog("ScreenCaptureWindow Closing");
        }



        /// <summary>
        /// Screen bounds are in physical pixels and are passed straight to SetWindowPos, which
        /// avoids WPF's DPI-scaled units. The call returns early if either handle is still zero.
        /// </summary>
        private void UpdateFullScreenPosition()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            // Use the main window's handle to find the target monitor
            // This ensures the overlay appears on the same monitor as the main window
            if (_mainHwnd == IntPtr.Zero)
                return;

            var screen = Screen.FromHandle(_mainHwnd);
            if (screen == null)
                return;

            // Create a new bounds rectangle in physical pixels
            Rectangle bounds = screen.Bounds;
            
            

            // Set window position and size using P/Invoke
            User32.SetWindowPos(hwnd, User32.HWND_TOPMOST, 
                bounds.X, bounds.Y, 
                bounds.Width, bounds.Height,
                User32.SWP_NOACTIVATE | User32.SWP_FRAMECHANGED);
            
            NLogService.WriteLog($"ScreenCaptureWindow|UpdateFullScreenPosition: " +
                $"MonitorArea=({bounds.X},{bounds.Y},{bounds.Width},{bounds.Height})");
        }

       

        /// <summary>
        /// Reads CurrentBuild from HKLM. Build "22631" returns true and "19045" returns false. A
        /// missing key or value returns false, and a value that will not parse lands in the catch
        /// block and returns false.
        /// </summary>
        public static bool IsSupportWGCAndSupportBorderRequired()
        {
            try
            {
                // Read registry key
                using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                if (key != null)
                {
                    // Get CurrentBuild value
                    string currentBuild = (string)key.GetValue("CurrentBuild");
                    NLogService.WriteLog("System version: " + currentBuild);
                    
                    // Check if version is >= 20348
                    if (currentBuild != null && int.Parse(currentBuild) >= 20348)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                NLogService.WriteLog("读取CurrentBuild失败!");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Resolves the main window to its nearest monitor handle, then looks up the matching
        /// enumerated monitor; returns null if none matches.
        /// </summary>
        private MonitorInfo GetMonitorFromWindow()
        {
            if (_mainHwnd == IntPtr.Zero)
            {
                return null;
            }
            
            IntPtr hMonitor = MonitorFromWindow(_mainHwnd, MONITOR_DEFAULTTONEAREST);
            return MonitorEnumerationHelper.GetMonitors().FirstOrDefault(m => m.Hmon == hMonitor);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Laid out as two 32-bit fields in order, old style then new style, so it can be read from
        /// and written back to the pointer passed with WM_STYLECHANGING.
        /// </summary>
        private struct STYLESTRUCT
        {
            public int StyleOld { get; set; }
            public int StyleNew { get; set; }
        }
    }

}
