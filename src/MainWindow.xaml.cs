/*
 * Hosts a hidden, click-through, always-on-top window that drives a stereo rendering engine and a
 * ScreenCaptureWindow over a detected full-screen window, and ends that "interleave" state when
 * the target is covered, resized, minimized or destroyed, or when the display, session or power
 * state changes. Start requests arrive as hotkey messages and as client callbacks. Each request
 * passes the ready, screen-on and unlocked gates, then locates a full-screen target through
 * z-order probes and AppBar data, and finally StartInterwave checks the license and opens the
 * capture window. A WinEvent hook, a 150 ms throttle timer, AppBar callbacks and SystemEvents feed
 * the stop checks, which end in StopInterwave followed by InitFullscreenWindow. The shared
 * GlobalStatusManager status goes to Started on a successful start and through Stopping back to
 * Idle on stop, with _lock guarding each transition. The target handles are written on the UI
 * thread and read from thread-pool tasks and the timer thread.
 */
using AiStereoKitWrapper;

using DepthTransformer.Views;
using DepthTransformer.WindowHelper;

using Fleck;

using H.NotifyIcon;

using Microsoft.Win32;

using Newtonsoft.Json.Linq;

using RestSharp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;

using static DepthTransformer.EventBus.LocalEnumeration;
using static DepthTransformer.WindowHelper.User32;

using Appliction = System.Windows.Application;
using Point = System.Drawing.Point;
using Rect = System.Windows.Rect;
using Screen = System.Windows.Forms.Screen;
using WinTimer = System.Timers.Timer;

namespace DepthTransformer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Passed as uCmd to GetWindow to step to the next window below in z-order; the z-order
        /// walk in GetForegroundWindow moves down the stack with it until a handle of zero ends the
        /// loop.
        /// </summary>
        private const uint GW_HWNDNEXT = 2;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint WM_APP = 0x8000;
        /// <summary>
        /// Private message id, WM_APP + 1 = 0x8001. SendMessageToSelf posts it with a
        /// hotkey-derived id in wParam, so LowLevelHotkey presses take the same MainHwndHook branch
        /// as real WM_HOTKEY messages.
        /// </summary>
        private const uint WM_MY_CUSTOM_MESSAGE = WM_APP + 1;
        /// <summary>
        /// Main window HWND, set in Window_Loaded. SendMessageToSelf throws while it is still zero.
        /// The AppBar, display-affinity, power and topmost calls all target it.
        /// </summary>
        private IntPtr mainHwnd;
        /// <summary>
        /// WinEvent hook handle from the constructor; Window_Closed unhooks it only when it is
        /// nonzero.
        /// </summary>
        private IntPtr m_hhook = IntPtr.Zero;
        private Task serverTask;
        private WebSocketModule.WebSocketFleck server;

        IntPtr desktopHandle;
        IntPtr shellHandle;
        // 进入全屏的相关窗口
        volatile IntPtr fullScreenHwndHandle = IntPtr.Zero;
        /// <summary>
        /// Second full-screen window of the target's process found during detection. The cover
        /// checks receive it next to the target, and the throttled queue skips it just as it skips
        /// the target.
        /// </summary>
        IntPtr associatedHwndHandle = IntPtr.Zero;
        /// <summary>
        /// Third handle returned by the detection, passed with the target to every cover test and
        /// skipped in ProcessHwndQueue.
        /// </summary>
        IntPtr onTaskbarHwnd = IntPtr.Zero;
        /// <summary>
        /// Process id of the target, recorded only when detection yields a nonzero id;
        /// InitFullscreenWindow resets it with the other target fields.
        /// </summary>
        IntPtr fullScreenProcessId = IntPtr.Zero;
        /// <summary>
        /// Extended style of the target, read when a start is requested and cleared to 0 by
        /// InitFullscreenWindow.
        /// </summary>
        long fullScreenHwndOldStyle;
        /// <summary>
        /// Rect of the target, captured at start request. ProcessHwndQueue passes the current rect
        /// and this one to checkFullScreen, so a target that shrinks or moves afterwards ends
        /// interleave.
        /// </summary>
        User32.RECT fullScreenHwndRect;     // 全屏窗口边框
        /// <summary>
        /// Held in a field so the delegate handed to SetWinEventHook stays reachable for the
        /// garbage collector; otherwise the native hook would call into a collected delegate.
        /// </summary>
        User32.WinEventDelegate weDelegate;
        /// <summary>
        /// Cleared by the display-off power broadcast and set again on any other display state.
        /// While it is false, every hotkey and client start path returns early.
        /// </summary>
        private bool isScreenOn = true;
        /// <summary>
        /// Cleared on session lock and set on unlock. Start paths refuse to run while it is false.
        /// </summary>
        private bool isSessionUnlock = true;
        /// <summary>
        /// Full-screen target remembered when the shell reports a full-screen app. Detection reuses
        /// it while the foreground window is a prefixed window, and ClearStoreFullScreenInfo drops
        /// it once it is gone or no longer in front.
        /// </summary>
        private HWNDINFO storeFullScreenHwndInfo;

        /// <summary>
        /// Built with PauseCapture as its callback. It is reset inside the StopInterwave lock and
        /// started on desktop reorder events.
        /// </summary>
        private ReorderHandler _reorderHandler;

        /// <summary>
        /// Ticks on a thread-pool thread while moved windows are pending, so a burst of location
        /// events is examined once per tick instead of once per event.
        /// </summary>
        private readonly WinTimer _throttleTimer = new WinTimer(150); // 聚合窗口
        /// <summary>
        /// Windows that moved since the last tick. Keys are handles, so repeated moves of one
        /// window collapse into a single entry. Every access locks the dictionary itself rather
        /// than _lock.
        /// </summary>
        private Dictionary<IntPtr, DateTime> _hwndCache = new Dictionary<IntPtr, DateTime>();
        /// <summary>
        /// Guards the global status transitions in StartInterwave and StopInterwave, so two threads
        /// cannot both see Idle or Started and act on it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Bounds of the screen holding the main window. All full-screen and cover tests compare
        /// against it, and only SourceInitialized and OnDisplaySettingsChanged assign it.
        /// </summary>
        private Rectangle _lastScreenRect = new Rectangle();
        /// <summary>
        /// Handle returned by RegisterPowerSettingNotification; Window_Closed unregisters it.
        /// </summary>
        private IntPtr _ScreenStateNotify;

        /// <summary>
        /// Monitor matched against the stereoscopic device list. UpdateCenterPosition looks it up
        /// by GdiName and falls back to the primary monitor when it is null or not found.
        /// </summary>
        MelriRio.WindowHelper.MonitorFullInfo g_monitor;
        /// <summary>
        /// The devices array from StereoscopicDisplayList.json, or null when the file is missing,
        /// empty, lacks the node or fails to parse.
        /// </summary>
        private JArray displayDeviceList;

        /// <summary>
        /// Set at the end of Window_Loaded. Together with isAiStereoEngineEnable it gates every
        /// start path.
        /// </summary>
        private bool isReady = false;
        /// <summary>
        /// Becomes true only when LoadStereoEngineCSharp returns 0 on its background task; any
        /// other result leaves starts blocked.
        /// </summary>
        private bool isAiStereoEngineEnable = false;

        /// <summary>
        /// Current capture window. BeginCapture replaces it, StopCapture closes and nulls it, and
        /// the parallax hotkeys act on it only while it is non-null.
        /// </summary>
        private ScreenCaptureWindow captureRender;

        //DirectX render
        private CaptureSampleCore.BasicSampleApplication _sample;
        /// <summary>
        /// The composition objects are created together in InitComposition and handed to every new
        /// ScreenCaptureWindow; only Window_Closed disposes them.
        /// </summary>
        private Windows.UI.Composition.Compositor _compositor;
        private Windows.UI.Composition.ContainerVisual _rootVisual;

        private string _lastPrimaryDeviceName;

        /// <summary>
        /// Low-level hotkey source. Each press becomes a posted message with wParam = 9527 + id.
        /// </summary>
        public WindowHelper.LowLevelHotkey _hotkey;

        /// <summary>
        /// Message id registered for AppBar callbacks in RegisterAppBar; MainHwndHook compares
        /// every incoming message with it.
        /// </summary>
        private int uCallBackMsg;

        /// <summary>
        /// Order matters: the server starts before hotkeys can broadcast, the device list is loaded
        /// before the monitor match, and the WinEvent hook is installed last, with its delegate
        /// already stored.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            InitLanguage();
            // 监听系统语言变更事件
            SystemEvents.UserPreferenceChanged += (sender, e) =>
            {
                // Language 0 means the UI follows the system culture, so only in that mode does a
                // system preference change switch the UI language.
                if (Properties.Settings.Default.Language == 0)
                {
                    var currentLanguage = System.Globalization.CultureInfo.CurrentUICulture;
                    // 处理语言变更（如刷新UI）
                    WindowHelper.NLogService.WriteLog("当前语言已变更：" + currentLanguage.Name);
                    WindowHelper.SettingsTools.SwitchLanguage(currentLanguage.Name);
                }

            };
            //监听屏幕旋转事件
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            //监听会话状态事件
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            //监听系统即将关机事件
            Appliction.Current.SessionEnding += App_SessionEnding;

            // Started here, before Window_Loaded, so RegisterHotKey can already broadcast the
            // stereo hotkey to connected clients.
            OpenWebSocketServer();

            // With AutoReset the timer keeps ticking after each Elapsed until ProcessHwndQueue
            // stops it explicitly.
            _throttleTimer.Elapsed += ProcessHwndQueue;
            _throttleTimer.AutoReset = true;

            // PauseCapture stops an active interleave and forgets the target, so a reorder that
            // the handler acts on ends capture the same way the other stop paths do.
            _reorderHandler = new ReorderHandler(PauseCapture);

            // The list must exist before FindMonitor, which matches monitors against it; a null
            // list is passed on as is.
            displayDeviceList = GetStereoscopicDisplays();

            // 获取主显示器信息
            g_monitor = MelriRio.WindowHelper.MonitorHelper.FindMonitor(displayDeviceList);
            weDelegate = new User32.WinEventDelegate(WinEventProc);
            // Out-of-context hook (flags only add WINEVENT_SKIPOWNPROCESS) for every event id from
            // EVENT_SYSTEM_FOREGROUND through EVENT_OBJECT_LOCATIONCHANGE. Callbacks arrive
            // through this thread's message loop, so WinEventProc runs on the UI thread.
            m_hhook = User32.SetWinEventHook(User32.EVENT_SYSTEM_FOREGROUND, User32.EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, weDelegate, 0, 0, 2 /*WINEVENT_SKIPOWNPROCESS*/);
            // Interleave starts Idle, which every stop check treats as nothing to stop.
            GlobalStatusManager.Instance._iInterWaveStatus = InterWaveStatus.InterWaveStatus_Idle;
            _lastPrimaryDeviceName = WindowHelper.WindowPositionHelper.GetPrimaryScreenDeviceName();
            WindowHelper.NLogService.WriteLog("MainWindow");
        }

        /// <summary>
        /// The HWND exists at this point, so the window can be centered and its screen read before
        /// it is first shown. The engine load then runs on a background task so the UI is not
        /// blocked.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            UpdateCenterPosition();

            // Screen.FromHandle returns the monitor holding most of the window, which
            // UpdateCenterPosition has just placed on the target monitor.
            var screen = GetCurrentScreen(this);
            _lastScreenRect = screen.Bounds;
            WindowHelper.NLogService.WriteLog($"SourceInitialized: Screen Rect={_lastScreenRect}");

            string cachePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "cache");
            WindowHelper.NLogService.WriteLog("cachePath:"+ cachePath);
            // A missing or empty cache folder is treated as a first run, and a loading window is
            // shown while the model is created. Otherwise the engine loads with no window.
            if (!Directory.Exists(cachePath) || !Directory.EnumerateFileSystemEntries(cachePath).Any())
            {
                var loading = new Loading();
                // 在 UI 线程安全地显示加载窗口
                _ = Task.Factory.StartNew(() =>
                {

                    // BeginInvoke queues Show on the UI thread, because the Loading window belongs
                    // to that thread and cannot be touched from this pool thread.
                    this.Dispatcher.BeginInvoke(() => loading.Show());

                    try
                    {
                        WindowHelper.NLogService.WriteLog("create and load ai model！");
                        var loadResult = AiStereoKitWrapper.YLStereoRenderCSharp.LoadStereoEngineCSharp(null, "auto");

                        WindowHelper.NLogService.WriteLog("begin to launch！");
                        // Only a result of 0 enables starting; any other value keeps the hotkeys
                        // and callbacks rejecting start requests.
                        isAiStereoEngineEnable = loadResult == 0;
                    }
                    finally
                    {
                        // 确保在 UI 线程关闭加载窗口
                        this.Dispatcher.BeginInvoke(() => loading.Close());
                    }
                });
            }
            else
            {
                // 在后台线程执行耗时操作
                _ = Task.Factory.StartNew(() =>
                {
                    WindowHelper.NLogService.WriteLog("load ai model！");
                    // Same load call as the first-run branch, without the loading window.
                    var loadResult = AiStereoKitWrapper.YLStereoRenderCSharp.LoadStereoEngineCSharp(null, "auto");

                    WindowHelper.NLogService.WriteLog("begin to launch！");
                    isAiStereoEngineEnable = loadResult == 0;
                });
            }
        }
        /// <summary>
        /// Completes the setup that needs the HWND, in this order: message hook, AppBar
        /// registration, capture exclusion, power notifications, hotkeys and composition. The ready
        /// flag is set last.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((HwndSource)PresentationSource.FromVisual(this)).AddHook(MainHwndHook);

            WindowInteropHelper wih = new WindowInteropHelper(this);
            // mainHwnd must be set before RegisterAppBar, which copies it into APPBARDATA, and
            // before the affinity and power calls below.
            mainHwnd = wih.Handle;
            RegisterAppBar(false);

            // WDA_EXCLUDEFROMCAPTURE keeps this window out of screen capture output, including the
            // capture this program renders from.
            uint result = User32.SetWindowDisplayAffinity(mainHwnd, (uint)DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
            WindowHelper.NLogService.WriteLog($"设置主窗口反截屏 返回值: {result}");
            // Display on/off changes for GUID_CONSOLE_DISPLAY_STATE now arrive as
            // WM_POWERBROADCAST in MainHwndHook.
            _ScreenStateNotify = WindowHelper.PowerSetting.RegisterPowerSettingNotification(mainHwnd, ref WindowHelper.PowerSetting.GUID_CONSOLE_DISPLAY_STATE, 0);
            WindowHelper.NLogService.WriteLog($"注册电源状态通知");

            // Created before RegisterHotKey, because every Register call there is skipped while
            // _hotkey is null.
            _hotkey = new WindowHelper.LowLevelHotkey();
            RegisterHotKey();
            _hotkey.HotkeyPressed += (s, args) =>
            {
                // Ids map to wParam values offset by 9527: id 101 gives 9628, id 104 gives 9631
                // and id 108 gives 9635, matching the cases in MainHwndHook.
                int type = 9527 + args.Id;
                // 线程安全地投递消息到主窗口
                try
                {
                    // Posting defers the work to MainHwndHook on the UI thread, whichever thread
                    // raised the event. SendMessageToSelf throws when the handle is missing or the
                    // post fails, and the catch only logs it.
                    SendMessageToSelf((IntPtr)type, (IntPtr)0);
                }
                catch (Exception ex)
                {
                    WindowHelper.NLogService.WriteLog("发送消息失败：" + ex.Message);
                }
            };

            // 初始化Compositor
            InitComposition();

            #region AiStereo Init
            // Marks setup as done. Start requests that arrive before this point are rejected even
            // if the engine has already loaded.
            isReady = true;
            #endregion

            // Used to exclude the desktop and shell windows from target detection; the detection
            // methods refresh both before each use.
            desktopHandle = WinowHelper.APIWrapper.GetDesktopWindow();
            shellHandle = WinowHelper.APIWrapper.GetShellWindow();
            #region Verify GPU Priority.
            // The result is only logged; a false return does not stop startup.
            bool setGPUPriority = YLSetCurrentProcessGPUPriority(1);
            if (setGPUPriority)
                WindowHelper.NLogService.WriteLog("Verified GPU Priority");
            else
                WindowHelper.NLogService.WriteLog("Failed to set GPU priority with YLSetCurrentProcessGPUPriority. Try running as Administrator.");
            #endregion
        }

        /// <summary>
        /// Creates the compositor, sample app and root visual whenever any of them is missing.
        /// StartInterwave calls it again, so a failed first attempt is retried. If construction
        /// throws midway, the next call rebuilds all three, because at least one is still null.
        /// </summary>
        private void InitComposition()
        {
            if (_compositor == null || _sample == null || _rootVisual == null)
            {
                try
                {
                    var powerStatus = System.Windows.Forms.SystemInformation.PowerStatus;
                    // BatteryLifePercent is a 0–1 fraction, so 0.8 is logged as 80%.
                    WindowHelper.NLogService.WriteLog($"系统电源状态: {powerStatus.PowerLineStatus}, 电池电量: {powerStatus.BatteryLifePercent * 100}%");
                    _compositor = new Windows.UI.Composition.Compositor();
                    _sample = new CaptureSampleCore.BasicSampleApplication(_compositor);
                    _rootVisual = _compositor.CreateContainerVisual();
                    //设置它的布局行为​​为“大小自适应父容器
                    _rootVisual.RelativeSizeAdjustment = System.Numerics.Vector2.One;
                    //绝对像素为 0px（等同于 Width/Height = 0）
                    _rootVisual.Size = new System.Numerics.Vector2(0.0f, 0.0f);
                    //Offset = (0,0,0)：视角 Z轴 位置（非必要参数），控制摄像机视角位置
                    _rootVisual.Offset = new System.Numerics.Vector3(0.0f, 0.0f, 0.0f);
                }
                catch (Exception ex)
                {
                    WindowHelper.NLogService.WriteLog("Compositor 初始化失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Every Closing request is cancelled, so the normal close path leaves the window open;
        /// resource release lives in Window_Closed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            WindowHelper.NLogService.WriteLog("Window_Closing!");
        }
        /// <summary>
        /// The message hook is removed first so no further messages reach state being released.
        /// Then composition, the WinEvent hook, the AppBar, power notification, hotkeys, timer,
        /// reorder handler and server are released, and the engine is unloaded last.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // 清理资源（取消事件绑定、停止计时器等）
            HwndSource source = (HwndSource)HwndSource.FromVisual(this);
            source?.RemoveHook(MainHwndHook);
            // 释放其他资源
            _sample?.Dispose();
            _rootVisual?.Dispose();
            _compositor?.Dispose();
            // 恢复WinEvent钩子
            if (m_hhook != IntPtr.Zero)
            {
                User32.UnhookWinEvent(m_hhook);
            }
            // true selects ABM_REMOVE in RegisterAppBar.
            RegisterAppBar(true);
            WindowHelper.PowerSetting.UnregisterPowerSettingNotification(_ScreenStateNotify);
            UnRegisterHotKey();
            _throttleTimer?.Close();
            _reorderHandler?.Dispose();
            server?.Stop();
            server = null;
            WindowHelper.NLogService.WriteLog("server release!");

            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;

            AiStereoKitWrapper.YLStereoRenderCSharp.UnloadStereoEngineCSharp();
            WindowHelper.NLogService.WriteLog("Window_Closed!");
        }
        /// <summary>
        /// Only logs; e.Cancel is left unset, so the session end proceeds.
        /// </summary>
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            WindowHelper.NLogService.WriteLog("MainWindow|WM_SYSCOMMAND: 系统即将关机");
        }

        /// <summary>
        /// Window-procedure hook on the UI thread for four message groups: extended-style changes,
        /// display power broadcasts, AppBar full-screen notices, and hotkey or custom messages. It
        /// always returns zero. handled is set for style changes and for hotkey messages that get
        /// past the readiness checks.
        /// </summary>
        IntPtr MainHwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any change to the extended style, WPF's own included, is rewritten to keep the
            // no-activate, layered and transparent bits. The window therefore stays click-through
            // and does not take focus.
            if (msg == User32.WM_STYLECHANGING && wParam.ToInt64() == User32.GWL_EXSTYLE)
            {
                STYLESTRUCT style = (STYLESTRUCT)Marshal.PtrToStructure(lParam, typeof(STYLESTRUCT));
                style.StyleNew |= User32.WS_EX_NOACTIVATE | 0x00080000 /*WS_EX_LAYERED*/ | User32.WS_EX_TRANSPARENT;
                // Writes the edited struct back into the caller's buffer. fDeleteOld is false
                // because STYLESTRUCT holds only integers.
                Marshal.StructureToPtr(style, lParam, false);
                handled = true;
            }
            else if (msg == User32.WM_POWERBROADCAST)//WM_POWERBROADCAST
            {
                if (wParam.ToInt32() == WindowHelper.PowerSetting.PBT_POWERSETTINGCHANGE)
                {
                    var ps = (WindowHelper.PowerSetting.POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(WindowHelper.PowerSetting.POWERBROADCAST_SETTING));
                    if (ps.PowerSetting == WindowHelper.PowerSetting.GUID_CONSOLE_DISPLAY_STATE)
                    {
                        // Data 0 means the display is off. Any other value, such as the dimmed
                        // state, is treated as on.
                        WindowHelper.NLogService.WriteLog("显示器事件: " + (ps.Data == 0 ? "关闭" : "开启"));
                        if (ps.Data == 0)
                        {
                            isScreenOn = false;
                            if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                            {
                                // Stops only an interleave that is Starting or Started.
                                // InitFullscreenWindow then forgets the target, so the next start
                                // searches again.
                                StopInterwave();
                                InitFullscreenWindow();
                                WindowHelper.NLogService.WriteLog("显示器关闭，退出交织！");
                            }
                        }
                        else
                        {
                            isScreenOn = true;
                        }
                    }
                }
            }
            else if (msg == uCallBackMsg)
            {
                // The shell sends ABN_FULLSCREENAPP to registered AppBars; lParam 1 marks a
                // full-screen window opening and any other value marks one closing.
                if ((int)wParam == (int)WinowHelper.APIWrapper.AppBarNotifications.ABN_FULLSCREENAPP)
                {
                    if ((int)lParam == 1)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|有窗口进入全屏");
                        // The window queries run on a pool thread so the window procedure returns
                        // at once.
                        _ = Task.Run(() =>
                        {
                            StoreFullScreenInfo();
                        }).LogExceptions();
                    }
                    else
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|有窗口退出全屏");
                        _ = Task.Run(() =>
                        {
                            ClearStoreFullScreenInfo();
                        }).LogExceptions();
                    }
                }
            }
            //热键消息或自定义快捷键消息
            else if (msg == 0x0312 /*WM_HOTKEY*/ || msg == WM_MY_CUSTOM_MESSAGE)
            {
                // 9628 is hotkey id 101. It toggles directly: start when the status is neither
                // Starting nor Started, otherwise stop and forget the target.
                if ((int)wParam == 9628)
                {
                    WindowHelper.NLogService.WriteLog("MainWindow|HotKey：101");
                    if (!isReady || !isAiStereoEngineEnable)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：初始化未完成!\n");
                        return IntPtr.Zero;
                    }
                    if (!isScreenOn)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：屏幕未开启\n");
                        return IntPtr.Zero;
                    }
                    if (!isSessionUnlock)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：锁屏状态\n");
                        return IntPtr.Zero;
                    }
                    // This hook already runs on the UI thread, so Invoke runs the toggle inline
                    // before the hook returns.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Starting && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Started)
                        {
                            StartInterwave();
                        }
                        else
                        {
                            StopInterwave();
                            InitFullscreenWindow();
                        }
                    });
                }

                // 9629 is id 102. It takes the same path as ButtonEventArrived: stop when active,
                // otherwise search for a full-screen target before starting.
                if ((int)wParam == 9629)
                {
                    WindowHelper.NLogService.WriteLog("MainWindow|HotKey：102");
                    if (!isReady || !isAiStereoEngineEnable)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：初始化未完成\n");
                        return IntPtr.Zero;
                    }
                    if (!isScreenOn)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：屏幕未开启\n");
                        return IntPtr.Zero;
                    }
                    if (!isSessionUnlock)
                    {
                        WindowHelper.NLogService.WriteLog("MainWindow|Button Event：锁屏状态\n");
                        return IntPtr.Zero;
                    }
                    WindowHelper.NLogService.WriteLog($"MainWindow|Button Event|交织状态：{GlobalStatusManager.Instance._iInterWaveStatus}");
                    // Not awaited. The helper queues the toggle back onto the UI thread after this
                    // hook returns and gives up after 2 seconds. Work after the first await inside
                    // CheckForegroundExeAndOpen is not bound by that limit.
                    InvokeWithTimeoutAsync(() =>
                    {
                        if (GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Starting || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Started)
                        {
                            WindowHelper.NLogService.WriteLog("状态跟踪:交织处于开启状态，开始关闭交织\n");
                            //过渡方式
                            StopInterwave();
                            InitFullscreenWindow();
                        }
                        else
                        {
                            WindowHelper.NLogService.WriteLog("状态跟踪:交织处于关闭状态，开始打开交织\n");
                            CheckForegroundExeAndOpen();
                        }
                    }, TimeSpan.FromMilliseconds(2000));
                }

                //退出应用
                if ((int)wParam == 9630)
                {
                    // 9630 is id 103 plus the 9527 offset.
                    WindowHelper.NLogService.WriteLog("MainWindow|HotKey：103");
                    Appliction.Current.Shutdown();
                }

                //强制开关 交织
                if ((int)wParam == 9631)
                {
                    //做交织开关 统一管理。
                    ButtonEventArrived();
                }

                //视差调节
                if ((int)wParam == 9632)
                {
                    // 9632 and 9633 (ids 105, 106) step parallax by +0.05 and −0.05; 9634 and 9635
                    // (ids 107, 108) step the zero plane. Each call is skipped when no capture
                    // window exists, and the matching slider is reset only while the settings
                    // dialog is open.
                    captureRender?.SetParax(0.05f);
                    SettingsDialog?.ResetSpatialDepthBar();
                }
                if ((int)wParam == 9633)
                {
                    captureRender?.SetParax(-0.05f);
                    SettingsDialog?.ResetSpatialDepthBar();
                }
                if ((int)wParam == 9634)
                {
                    captureRender?.SetZeroPlane(0.05f);
                    SettingsDialog?.ResetPopOutOfTheScreenBar();
                }
                if ((int)wParam == 9635)
                {
                    captureRender?.SetZeroPlane(-0.05f);
                    SettingsDialog?.ResetPopOutOfTheScreenBar();
                }
                // Set after all id checks, so the message counts as handled even for an id with no
                // case above.
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Registers the fixed ids 101, 103 and 105–108. Each Register result is only logged, and
        /// every call is skipped while _hotkey is null.
        /// </summary>
        private void RegisterStaticHotKey()
        {
            if (_hotkey?.Register(101, 0x46, 7) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 101 success!");
            }
            if (_hotkey?.Register(103, 0x51, 7) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 103 success!");
            }
            // Ids 105 and 106 share one modifier value with different keys, as do 107 and 108.
            // This gives the paired increase/decrease bindings that the 9632–9635 cases handle.
            int vk_Modifier = 2;

            int vk_key = 0x27;
            if (_hotkey?.Register(105, vk_key, vk_Modifier) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 105 success!");
            }
            vk_Modifier = 2;
            vk_key = 0x25;
            if (_hotkey?.Register(106, vk_key, vk_Modifier) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 106 success!");
            }
            vk_Modifier = 1;
            vk_key = 0x27;
            if (_hotkey?.Register(107, vk_key, vk_Modifier) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 107 success!");
            }
            vk_Modifier = 1;
            vk_key = 0x25;
            if (_hotkey?.Register(108, vk_key, vk_Modifier) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 108 success!");
            }
        }
        //注册快捷键
        private void RegisterHotKey()
        {
            //vk_key 设置3D转2D功能的快捷键
            //vk_Modifier 设置3D转2D功能的快捷键修饰符
            int vk_Modifier = Properties.Settings.Default.StereoModifier;
            // The stereo hotkey, id 104, is read from saved settings, so a value saved by
            // Set3DHotkey is used on the next call.
            int vk_key = Properties.Settings.Default.StereoShortcutKey;
            if (_hotkey?.Register(104, vk_key, vk_Modifier) ?? false)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|RegisterHotKey 100 success!");
            }
            RegisterStaticHotKey();
            // The modifier is converted back to the virtual-key form that Set3DHotkey accepts, so
            // clients get the hotkey in the format they send.
            var vkMod = WindowHelper.SettingsTools.GetVirtualKeyFromModifierKeys(vk_Modifier);
            // 立即回复成功
            server?.BroadcastMsg(WebSocketModule.TencentProtocolHandler.response_Query3DHotkey_msg(1, vkMod, vk_key));
        }
        //注销快捷键
        private void UnRegisterHotKey()
        {
            // Releases every id that RegisterHotKey and RegisterStaticHotKey register.
            _hotkey?.Unregister(101);
            _hotkey?.Unregister(103);
            _hotkey?.Unregister(104);
            _hotkey?.Unregister(105);
            _hotkey?.Unregister(106);
            _hotkey?.Unregister(107);
            _hotkey?.Unregister(108);
        }

        /// <summary>
        /// Callback for the settings window: 0 unregisters all hotkeys, and any other value
        /// registers them again from the saved settings.
        /// </summary>
        void ResetRegisterHotKey(int what)
        {
            if (what == 0)
            {
                UnRegisterHotKey();
            }
            else
            {
                RegisterHotKey();
            }
        }

        /// <summary>
        /// ORs the no-activate and transparent bits into the current extended style. The
        /// WM_STYLECHANGING branch of MainHwndHook sees this change too and adds the layered bit.
        /// </summary>
        public void SetTransparentHitThrough()
        {
            // 设置窗口穿透(WS_EX_TRANSPARENT)和不激活(WS_EX_NOACTIVATE)

            User32.SetWindowLongPtr(mainHwnd, (int)User32.WinConst.GWL_EXSTYLE, (IntPtr)((long)User32.GetWindowLongPtr(mainHwnd, (int)User32.WinConst.GWL_EXSTYLE) | (long)User32.WinConst.WS_EX_NOACTIVATE | (long)User32.WinConst.WS_EX_TRANSPARENT));

            //设置为反截屏
            User32.SetWindowDisplayAffinity(mainHwnd, (uint)DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
        }

        //session change
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // A lock ends an active interleave and blocks new starts until unlock. Other reasons,
            // such as logoff or remote changes, leave both flags unchanged.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    isSessionUnlock = false;
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog("MainWindow|用户锁屏，退出交织");
                    }
                    break;
                case SessionSwitchReason.SessionUnlock:
                    isSessionUnlock = true;
                    break;
                default:
                    // 处理其他可能的会话切换原因（如系统注销、远程会话连接/断开等）
                    break;
            }
        }

        // 监听屏幕旋转事件
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // The monitor is re-matched on every display change, since monitors may have been
            // added or removed. The log names the primary monitor when nothing matches.
            var monitor = MelriRio.WindowHelper.MonitorHelper.FindMonitor(displayDeviceList);
            if (g_monitor == null || g_monitor != monitor)
            {
                g_monitor = monitor;
                WindowHelper.NLogService.WriteLog("当前使用的显示器: " + (g_monitor?.ModelName ?? "主显示器"));
            }

            // 切换到UI线程
            this.Dispatcher.InvokeAsync(() =>
            {
                // Recentering first puts the window on the target monitor, so GetCurrentScreen
                // then reads that monitor's new bounds.
                UpdateCenterPosition();
                var screen = GetCurrentScreen(this);
                var currentScreenRect = screen.Bounds;

                // 检查屏幕方向是否改变
                var orientation = WindowHelper.ScreenRotationHelper.GetScreenOrientation();
                WindowHelper.NLogService.WriteLog($"屏幕方向已更改为：{orientation}");
                // Any orientation other than Default stops an active interleave.
                if (orientation != WindowHelper.ScreenRotationHelper.DisplayOrientation.Default)
                {
                    WindowHelper.NLogService.WriteLine($"屏幕方向已更改为：{orientation}");
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog("屏幕方向改变，退出交织！");
                    }
                }

                // 检查屏幕分辨率是否改变
                if (_lastScreenRect != currentScreenRect)
                {
                    // The new bounds are stored even when interleave is idle, so later full-screen
                    // tests use them; for example, 1920×1080 becomes 2560×1440.
                    WindowHelper.NLogService.WriteLine($"屏幕分辨率已更改为：{_lastScreenRect.Width}*{_lastScreenRect.Height}=>{currentScreenRect.Width}*{currentScreenRect.Height}");

                    // 更新最后已知的屏幕分辨率
                    _lastScreenRect = currentScreenRect;
                    // 释放资源并停止交织
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog("屏幕分辨率改变，退出交织！");
                    }
                }
            });
        }

        /// <summary>
        /// Marshals itself to the UI thread, retries composition setup, checks the license and
        /// opens the capture window. The status becomes Started only if BeginCapture returns.
        /// Otherwise the status is reset to Idle and clients receive 0.
        /// </summary>
        public void StartInterwave()
        {
            // Off the UI thread, the call is queued and returns at once, so callers cannot assume
            // interleave has started when it returns.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.InvokeAsync(() =>
                {
                    StartInterwave();
                });
                return;
            }
            InitComposition();
            // On license failure StopInterwave is called, which returns immediately while the
            // status is Idle or Stopping, and an error dialog is shown.
            bool isLicValid = checkLicense();
            if (!isLicValid)
            {
                WindowHelper.NLogService.WriteLog("License Check Failed,退出交织");
                StopInterwave();
                WindowHelper.MessageWindow.ShowMessage("Illegal License", this.FindResource("error_illegal_license").ToString(), null);
                return;
            }

            try
            {
                // The success flag and the client broadcast of 1 go out before BeginCapture; the
                // catch below reverses both if it throws.
                GlobalStatusManager.Instance._bInterWaveRet = true;
                //通知对应的客户端
                server?.broadcast_GlobalOpen_status(1);
                BeginCapture();
                lock (_lock)
                {
                    GlobalStatusManager.Instance._iInterWaveStatus = InterWaveStatus.InterWaveStatus_Started;
                }
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    GlobalStatusManager.Instance._iInterWaveStatus = InterWaveStatus.InterWaveStatus_Idle;
                }
                GlobalStatusManager.Instance._bInterWaveRet = false;
                server?.broadcast_GlobalOpen_status(0);
                WindowHelper.NLogService.WriteLog("StartInterwave failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the status to Stopping under _lock, closes the capture, resets the type and flag,
        /// broadcasts 0, and returns to Idle in finally. The Idle/Stopping check turns repeated or
        /// concurrent calls into no-ops.
        /// </summary>
        public void StopInterwave()
        {
            // 目前使用主线程调度
            if (!this.Dispatcher.CheckAccess())
            {
                // A queued call returns before the stop runs. Callers that then run
                // InitFullscreenWindow clear the target fields before the queued stop executes.
                this.Dispatcher.InvokeAsync(() =>
                {
                    StopInterwave();
                });
                return;
            }

            lock (_lock)
            {
                if (GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Idle ||
                    GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Stopping)
                {
                    return;
                }
                // 重置合图重排序处理器
                _reorderHandler?.Reset();
                // While the status is Stopping, every other stop path and the event checks skip
                // their work.
                GlobalStatusManager.Instance._iInterWaveStatus = InterWaveStatus.InterWaveStatus_Stopping;
            }

            // 在 UI 线程执行渲染操作
            try
            {
                StopCapture();
                GlobalStatusManager.Instance._iInterWaveType = InterWaveType.InterWave_None;
                GlobalStatusManager.Instance._bInterWaveRet = false;
                //广播全局状态
                server?.broadcast_GlobalOpen_status(0);
            }
            finally
            {
                lock (_lock)
                {
                    // Runs even if StopCapture throws, so the status never stays at Stopping.
                    GlobalStatusManager.Instance._iInterWaveStatus = InterWaveStatus.InterWaveStatus_Idle;
                }
            }
        }
        //开启交织
        private void BeginCapture()
        {
            // Makes the main window click-through, closes any capture window left over, and shows
            // a new one that shares the composition objects. Failures are logged and rethrown so
            // StartInterwave can reset the status.
            try
            {
                WindowHelper.NLogService.WriteLog("状态跟踪:BeginCapture\n");
                SetTransparentHitThrough();

                if (captureRender != null)
                {
                    captureRender.CloseCaptureWindow();
                    WindowHelper.NLogService.WriteLog("关闭已存在的CaptureWindow!\n");
                }
                captureRender = new ScreenCaptureWindow(_compositor, _rootVisual, _sample);
                // An owned window stays above its owner and closes with it.
                captureRender.Owner = this;
                captureRender.Show();
            }
            catch (Exception e)
            {

                WindowHelper.NLogService.WriteLog("BeginCapture失败: " + e.Message + "\n");
                throw;
            }
        }

        public void StopCapture()
        {

            // Closing and nulling captureRender together means a second call only logs.
            WindowHelper.NLogService.WriteLog("状态跟踪:开始停止捕获\n");
            //关闭原来的窗口
            if (captureRender != null)
            {
                captureRender.CloseCaptureWindow();
                captureRender = null;
            }
            else
            {
                WindowHelper.NLogService.WriteLog("状态跟踪:没有正在捕获的窗口\n");
            }
        }

        /// <summary>
        /// Handler for the configurable stereo hotkey (wParam 9631). After the ready, screen-on and
        /// unlocked gates, it toggles exactly like case 9629, with the same 2-second UI dispatch
        /// limit.
        /// </summary>
        public void ButtonEventArrived()
        {
            WindowHelper.NLogService.WriteLog("MainWindow|Button Event:用户按下2D转3D快捷键");
            if (!isReady || !isAiStereoEngineEnable)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|Button Event：初始化未完成\n");
                return;
            }
            if (!isScreenOn)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|Button Event：屏幕未开启\n");
                return;
            }
            if (!isSessionUnlock)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|Button Event：锁屏状态\n");
                return;
            }
            WindowHelper.NLogService.WriteLog($"MainWindow|Button Event|交织状态：{GlobalStatusManager.Instance._iInterWaveStatus}");
            InvokeWithTimeoutAsync(() =>
            {
                if (GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Starting || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Started)
                {
                    WindowHelper.NLogService.WriteLog("状态跟踪:交织处于开启状态，开始关闭交织\n");
                    //过渡方式
                    StopInterwave();
                    InitFullscreenWindow();
                }
                else
                {
                    WindowHelper.NLogService.WriteLog("状态跟踪:交织处于关闭状态，开始打开交织\n");
                    CheckForegroundExeAndOpen();
                }
            }, TimeSpan.FromMilliseconds(2000));
        }
        /// <summary>
        /// Creates and starts the server once; a non-null serverTask makes later calls return at
        /// once. The hotkey callbacks are assigned before Start, so the first requests already
        /// reach Set3DHotkey and Query3DHotkey.
        /// </summary>
        void OpenWebSocketServer()
        {
            if (serverTask == null)
            {
                WindowHelper.NLogService.WriteLog("WebSocketFleck|服务开始启动");
                server = new WebSocketModule.WebSocketFleck();
                server.Set3DHotkey_Notify_Delegate_callback = Set3DHotkey;
                server.Query3DHotkey_Notify_Delegate_callback = Query3DHotkey;
                serverTask = server.Start();
                WindowHelper.NLogService.WriteLog("MainWindow|launcher WebSocketServer success");
            }

            return;
        }
        /// <summary>
        /// Client command handler: 1101 switches interleave on (value 1) or off (anything else),
        /// 1102 writes calibration a and 1104 writes calibration b. Other codes are ignored. Only
        /// the ready gate applies here, not the screen-on or lock checks.
        /// </summary>
        void YLClientMsg_callback(int cmd_type, float value)
        {
            if (!isReady || !isAiStereoEngineEnable)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|YLClientMsg_callback：初始化未完成\n");
                return;
            }
            switch (cmd_type)
            {
                case 1101: // 全局开关
                    this.Dispatcher.Invoke(() =>
                    {
                        // Exact float comparison: 1.0 starts, while 0.5 or 2 take the stop branch.
                        if (value == 1)
                        {
                            //设置为默认的交织比例
                            GlobalStatusManager.Instance._calibration_a = 1;
                            GlobalStatusManager.Instance._calibration_b = 0;
                            //开启交织并设置角色在合图中的显示位置
                            var status = GlobalStatusManager.instance._iInterWaveStatus;
                            // Starts only when idle or when no capture window exists, so repeating
                            // the on command while running only resets calibration.
                            if (status == InterWaveStatus.InterWaveStatus_Idle || captureRender == null)
                            {
                                // This lambda is on the UI thread, so StartInterwave runs
                                // synchronously. captureRender is therefore already set on the
                                // next line unless the start failed.
                                StartInterwave();
                                //captureRender的waveType默认为1，这里需要置为2
                                captureRender?.ResetCurrentInterwaveType(InterWaveType.InterWave_SBS);
                                //:主屏交织
                                WindowHelper.NLogService.WriteLine("MainWindow|YLClientMsg_callback|1101");
                            }
                        }
                        else
                        {
                            StopInterwave();
                            InitFullscreenWindow();
                        }
                    });
                    break;
                case 1102: // X偏移
                    // Stored as received, with no range check and no change to the interleave
                    // status.
                    GlobalStatusManager.Instance._calibration_a = value;
                    WindowHelper.NLogService.WriteLine($"MainWindow|YLClientMsg_callback|1102|offsetX:{value}");
                    break;
                case 1104: // Y偏移
                    GlobalStatusManager.Instance._calibration_b = value;
                    WindowHelper.NLogService.WriteLine($"MainWindow|YLClientMsg_callback|1102|offsetX:{value}");
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Client request with 0 for off and any other value for on. On uses
        /// CheckForegroundExeAndOpen2, which, unlike the hotkey path, shows no dialog when no
        /// full-screen window is found.
        /// </summary>
        public void GlobalOpen_Notify_callback(int nGlobalOpen)
        {
            WindowHelper.NLogService.WriteLog(string.Format("MainWindow|Receive GlobalOpen cmd:{0}\n", nGlobalOpen));
            if (!isReady || !isAiStereoEngineEnable)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GlobalOpen_Notify_callback：初始化未完成\n");
                return;
            }
            if (!isScreenOn)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GlobalOpen_Notify_callback：屏幕未开启\n");
                return;
            }
            if (!isSessionUnlock)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GlobalOpen_Notify_callback：锁屏状态\n");
                return;
            }
            InvokeWithTimeoutAsync(() =>
            {
                if (nGlobalOpen == 0)
                {
                    StopInterwave();
                    InitFullscreenWindow();
                }
                else
                {
                    CheckForegroundExeAndOpen2();
                }
            }, TimeSpan.FromMilliseconds(2000));
        }


        /// <summary>
        /// Validates and saves a new stereo hotkey sent by a client, re-registers all hotkeys and
        /// refreshes the open settings window. Every rejection replies 201 with a reason, and
        /// success replies 200.
        /// </summary>
        void Set3DHotkey(IWebSocketConnection sock, int KeyId, int vk_Modifier, int Key, string Desc)
        {
            // Only KeyId 1 passes; any other id is logged and gets no reply.
            if (KeyId != 1)
            {
                WindowHelper.NLogService.WriteLog($"MainWindow|Set3DHotkey: Invalid hotkey parameters. KeyId: {KeyId}");
                return;
            }

            // The client sends the modifier in virtual-key form. After conversion only 1, 2 or 9
            // is accepted, and a key of 0 is refused.
            int Modifier = WindowHelper.SettingsTools.GetModifierKeysFromVirtualKey(vk_Modifier);
            int vk_key = Key;
            if ((Modifier != 1 && Modifier != 2 && Modifier != 9) || vk_key == 0)
            {
                server?.Response(sock, WebSocketModule.TencentProtocolHandler.response_Set3DHotkey_msg(201, "Invalid hotkey"));
                WindowHelper.NLogService.WriteLog($"MainWindow|Set3DHotkey: Invalid hotkey parameters. KeyId: {KeyId}, Modifier: {Modifier}, Key: {Key}");
                return;
            }

            // Refused when LowLevelHotkey already holds the pair or SettingsTools reports it
            // taken. isLowLevelHotkeyCanbeRegister also refuses while _hotkey is null.
            if (!isLowLevelHotkeyCanbeRegister(Modifier, vk_key) || !WindowHelper.SettingsTools.isShortcutCanbeRegister(Modifier, vk_key))
            {
                server?.Response(sock, WebSocketModule.TencentProtocolHandler.response_Set3DHotkey_msg(201, "This hotkey has been registered"));
                WindowHelper.NLogService.WriteLog($"MainWindow|Set3DHotkey: This hotkey has been registered. KeyId: {KeyId}, Modifier: {Modifier}, Key: {Key}");
                return;
            }
            // 保存热键配置
            switch (KeyId)
            {
                case 1:
                    Properties.Settings.Default.StereoModifier = Modifier;
                    Properties.Settings.Default.StereoShortcutKey = vk_key;
                    break;
                case 2:
                    Properties.Settings.Default.StereoShortcutParaxAddModifier = Modifier;
                    Properties.Settings.Default.StereoShortcutParaxAdd = vk_key;
                    break;
                case 3:
                    Properties.Settings.Default.StereoShortcutParaxSubtractModifier = Modifier;
                    Properties.Settings.Default.StereoShortcutParaxSubtract = vk_key;
                    break;
                case 4:
                    Properties.Settings.Default.StereoShortcutZPAddModifier = Modifier;
                    Properties.Settings.Default.StereoShortcutZPAdd = vk_key;
                    break;
                case 5:
                    Properties.Settings.Default.StereoShortcutZPSubtractModifier = Modifier;
                    Properties.Settings.Default.StereoShortcutZPSubtract = vk_key;
                    break;
            }
            // 保存设置
            Properties.Settings.Default.Save();
            // 重新注册全局热键
            ResetRegisterHotKey(1);
            // 回显设置框
            this.Dispatcher.InvokeAsync(() =>
            {
                // Queued onto the UI thread, which owns the settings window.
                SettingsDialog?.RestShortcut();
            });
            server?.Response(sock, WebSocketModule.TencentProtocolHandler.response_Set3DHotkey_msg(200, "ok"));
        }

        /// <summary>
        /// Replies with the stored stereo hotkey for KeyId 1, with the modifier converted back to
        /// virtual-key form. Any other id is logged and gets no reply.
        /// </summary>
        void Query3DHotkey(IWebSocketConnection sock, int KeyId)
        {
            if (KeyId == 1)
            {
                int modifier = Properties.Settings.Default.StereoModifier;
                int key = Properties.Settings.Default.StereoShortcutKey;
                int vkMod = WindowHelper.SettingsTools.GetVirtualKeyFromModifierKeys(modifier);
                // 立即回复成功
                server?.Response(sock, WebSocketModule.TencentProtocolHandler.response_Query3DHotkey_msg(KeyId, vkMod, key));
            }
            else
            {
                // 否则回复错误
                WindowHelper.NLogService.WriteLog($"MainWindow|Set3DHotkey: Invalid hotkey parameters. KeyId: {KeyId}");
            }
        }

        /// <summary>
        /// async void: when dispatched through InvokeWithTimeoutAsync, the UI-thread call ends at
        /// the first await and the rest resumes on the UI thread later. It finds the target off the
        /// UI thread, records its style, rect and process, and starts interleave. When nothing is
        /// found, it stops any active interleave and shows a notice dialog.
        /// </summary>
        private async void CheckForegroundExeAndOpen()
        {
            // 检测前台应用是否为全屏
            var GetFGresult = await Task.Run(() => GetForegroundWindowOnPrd());
            // The fields are written before any check, so a failed search also clears the previous
            // target handles.
            fullScreenHwndHandle = GetFGresult.fullScreenHwnd;
            associatedHwndHandle = GetFGresult.associatedHwnd;
            onTaskbarHwnd = GetFGresult.onTaskbarHwnd;
            WindowHelper.NLogService.WriteLog($"目标窗口：{fullScreenHwndHandle}，{associatedHwndHandle}，{onTaskbarHwnd}");

            GlobalStatusManager.Instance._iInterWaveType = InterWaveType.InterWave_None;
            if (fullScreenHwndHandle != IntPtr.Zero)
            {
                // Snapshot taken at start; ProcessHwndQueue later compares the target's live rect
                // against fullScreenHwndRect.
                fullScreenHwndOldStyle = (long)User32.GetWindowLongPtr(fullScreenHwndHandle, (int)User32.WinConst.GWL_EXSTYLE);
                User32.GetWindowRect(fullScreenHwndHandle, ref fullScreenHwndRect);
                IntPtr processId = WinowHelper.APIWrapper.GetActiveProcessId(fullScreenHwndHandle);
                WindowHelper.NLogService.WriteLog($"MainWindow|processId:{processId}");
                // 处理进程 ID
                if (processId != IntPtr.Zero)
                {
                    // A zero process id leaves interleave untouched, even though the handles were
                    // updated above.
                    fullScreenProcessId = processId;
                    // 获取进程名和文件路径
                    User32.GetProcessInfo((int)processId, out var processName, out var processPath);

                    WindowHelper.UserData.Instance.SetAppName(processName);
                    var type = InterWaveType.InterWave_None;
                    // From Idle or Stopping, interleave starts. When it is already running,
                    // capture continues and only the type and the client broadcast are refreshed.
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Starting && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Started)
                    {

                        GlobalStatusManager.instance._iInterWaveType = type;
                        StartInterwave();
                    }
                    else
                    {
                        //切窗口一个特出情况的解决方案==窗口需要时间 切入绘画中
                        await Task.Delay(100);
                        GlobalStatusManager.instance._iInterWaveType = type;
                        captureRender?.ResetCurrentInterwaveType(type);
                        server?.broadcast_GlobalOpen_status(1);
                    }

                }
            }
            else
            {
                if (GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Starting || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Started)
                {
                    //交织过度方式处理-关闭交织
                    StopInterwave();
                    InitFullscreenWindow();
                }

                // The value 1.5 is passed to MyMessageBox unchanged; WarningOnUI passes 3 to the
                // same constructor.
                MyMessageBox dialog = new MyMessageBox(1.5);

                dialog.Show();
            }
        }

        /// <summary>
        /// Same as CheckForegroundExeAndOpen, except that a failed search does nothing more: no
        /// stop and no dialog.
        /// </summary>
        private async void CheckForegroundExeAndOpen2()
        {
            // 检测前台应用是否为全屏
            var GetFGresult = await Task.Run(() => GetForegroundWindowOnPrd());
            fullScreenHwndHandle = GetFGresult.fullScreenHwnd;
            associatedHwndHandle = GetFGresult.associatedHwnd;
            onTaskbarHwnd = GetFGresult.onTaskbarHwnd;
            WindowHelper.NLogService.WriteLog($"目标窗口：{fullScreenHwndHandle}，{associatedHwndHandle}，{onTaskbarHwnd}");

            GlobalStatusManager.Instance._iInterWaveType = InterWaveType.InterWave_None;
            if (fullScreenHwndHandle != IntPtr.Zero)
            {
                fullScreenHwndOldStyle = (long)User32.GetWindowLongPtr(fullScreenHwndHandle, (int)User32.WinConst.GWL_EXSTYLE);
                User32.GetWindowRect(fullScreenHwndHandle, ref fullScreenHwndRect);
                IntPtr processId = WinowHelper.APIWrapper.GetActiveProcessId(fullScreenHwndHandle);
                WindowHelper.NLogService.WriteLog($"MainWindow|processId:{processId}");

                // 处理进程 ID
                if (processId != IntPtr.Zero)
                {
                    fullScreenProcessId = processId;
                     // 获取进程名和文件路径
                    User32.GetProcessInfo((int)processId, out var processName, out var processPath);
                    WindowHelper.UserData.Instance.SetAppName(processName);
                    var type = InterWaveType.InterWave_None;

                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Starting && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Started)
                    {

                        GlobalStatusManager.instance._iInterWaveType = type;
                        StartInterwave();
                    }
                    else
                    {
                        //切窗口一个特出情况的解决方案==窗口需要时间 切入绘画中
                        await Task.Delay(100);
                        GlobalStatusManager.instance._iInterWaveType = type;
                        captureRender?.ResetCurrentInterwaveType(type);
                        server?.broadcast_GlobalOpen_status(1);
                    }

                }
            }
        }
        /// <summary>
        /// Reads StereoscopicDisplayList.json from the application folder and returns its devices
        /// array, logging each ModelName. A missing file, empty text, a missing devices node or a
        /// parse error all give null.
        /// </summary>
        private JArray GetStereoscopicDisplays()
        {
            try
            {
                // 1. 构建JSON文件完整路径
                string currentDirectory = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;

                // BaseDirectory normally ends with a separator, and Directory.GetParent of such a
                // path returns the folder itself, so the file is looked up in the application
                // folder.
                var path = $"{currentDirectory}\\StereoscopicDisplayList.json";

                // 2. 检查文件是否存在
                if (!File.Exists(path))
                {
                    WindowHelper.NLogService.WriteLog("MainWindow|GetStereoscopicDisplays 文件不存在:" + path);
                    return null;
                }
                // 3. 读取文件内容
                string jsonString = WindowHelper.JsonTools.GetJsonFile(path);

                if (string.IsNullOrEmpty(jsonString))
                {
                    WindowHelper.NLogService.WriteLog("MainWindow|GetStereoscopicDisplays JSON文件内容为空:" + path);
                    return null;
                }
                // 解析JSON为JObject
                JObject rootObj = JObject.Parse(jsonString);
                // 提取devices数组
                JArray devices = rootObj["devices"] as JArray;
                if (devices == null)
                {
                    WindowHelper.NLogService.WriteLog("MainWindow|GetStereoscopicDisplays 未找到devices节点");
                    return null;
                }
                foreach (var device in devices)
                {
                    var modelName = device["ModelName"]?.ToString() ?? "";
                    WindowHelper.NLogService.WriteLog("MainWindow|GetStereoscopicDisplays:  ModelName=" + modelName);
                }
                return devices; // 仅返回devices节点

            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                WindowHelper.NLogService.WriteLog($"MainWindow|GetStereoscopicDisplays JSON解析失败: {jsonEx.Message}");
                return null;
            }
            catch (Exception ex)
            {
                WindowHelper.NLogService.WriteLog($"MainWindow|GetStereoscopicDisplays 发生异常: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        //前台窗口
        (IntPtr, IntPtr) GetForegroundWindow()
        {
            // Probes three windows: the foreground window, the window at its center, and the
            // window at the taskbar center. It returns a full-screen target and optional
            // companion, or two zeros. All full-screen tests use _lastScreenRect.
            desktopHandle = WinowHelper.APIWrapper.GetDesktopWindow();
            shellHandle = WinowHelper.APIWrapper.GetShellWindow();

            Rectangle screenRect = _lastScreenRect;
            // 获取前台窗口
            var fgWnd = WinowHelper.APIWrapper.GetForegroundWindow();

            var fgRect = new User32.RECT();
            User32.GetWindowRect(fgWnd, ref fgRect);

            bool isfgWndPrd = isPrd(fgWnd);

            User32.GetTopWindow(fgWnd, screenRect);
            // Center of the foreground rect: 100,50,900,650 gives (500,350). WindowFromPoint there
            // finds whatever is visibly on top at that spot.
            var pt = new Point(fgRect.Left + (fgRect.Right - fgRect.Left) / 2,
                 fgRect.Top + (fgRect.Bottom - fgRect.Top) / 2);

            var winowFromPoint = User32.WindowFromPoint(pt);

            var winRect = new User32.RECT();

            User32.GetWindowRect(winowFromPoint, ref winRect);

            bool isPrdCoverd = isPrd(winowFromPoint);

            //任务栏窗口


            var taskbarPoint = new Point(screenRect.Width / 2 + screenRect.Left - 5, screenRect.Bottom - 5);
            // The taskbar probe defaults to 5 px inside the bottom middle of the screen,
            // (955,1075) on a 1920×1080 screen at the origin. A readable taskbar rect replaces it
            // with the taskbar's center.
            try
            {
                var tbRect = WinowHelper.APIWrapper.GetTaskbarRect().rc;
                taskbarPoint = new Point(tbRect.left + (tbRect.right - tbRect.left) / 2, tbRect.top + (tbRect.bottom - tbRect.top) / 2);

            }
            catch
            {
                WindowHelper.NLogService.WriteLog("MainWindow|Error：获取任务栏区域失败");
            }
            var taskbarHandleR = User32.WindowFromPoint(taskbarPoint);
            var taskbarRect = new User32.RECT();
            User32.GetWindowRect(taskbarHandleR, ref taskbarRect);
            // A prefixed window in any probe, or a foreground window from this process, sends
            // detection to the z-order walk below instead of the rect comparison.
            bool isPrdTaskbar = isPrd(taskbarHandleR);

            WindowHelper.NLogService.WriteLog($"MainWindow|开始检测前台窗口:{fgWnd},{winowFromPoint}，{taskbarHandleR}");

            //如果前台窗口属于官方
            if (isPrdCoverd == true || isPrdTaskbar == true || isfgWndPrd == true || User32.IsWindowFromCurrentProcess(fgWnd))
            {
                //过渡方式
                if (storeFullScreenHwndInfo.hwnd != IntPtr.Zero)
                {
                    //=IsWindow与IsWindowVisible 用来检测窗口是否存在、是否可见
                    if (User32.IsWindow(storeFullScreenHwndInfo.hwnd) && User32.IsFullScreen(storeFullScreenHwndInfo.hwnd, screenRect))
                    {
                        // When a prefixed window or this process is in front, the window
                        // remembered from the AppBar notice is reused while it still exists and
                        // still fills the screen.
                        return (storeFullScreenHwndInfo.hwnd, storeFullScreenHwndInfo.associatedHwnd);
                    }
                }

                // Otherwise the z-order is walked downward, starting from the window under the
                // center when there is one, else from the foreground window.
                var fullScreenHwnd = IntPtr.Zero;
                var associatedHwnd = IntPtr.Zero;
                int processId = 0;
                bool findFullScreen = false;
                var hwnd = fgWnd;

                if (winowFromPoint != IntPtr.Zero)
                {
                    hwnd = winowFromPoint;
                }
                if (isPrd(hwnd))
                {
                    // GetWindow with 0 (GW_HWNDFIRST) jumps to the top window of that z-order
                    // level, so a prefixed start window does not end the walk.
                    hwnd = User32.GetWindow(hwnd, 0);
                }
                // 枚举所有窗口
                while (hwnd != IntPtr.Zero)
                {
                    // 获取当前窗口的样式信息
                    int exStyle = User32.GetWindowLong(hwnd, (int)User32.WinConst.GWL_EXSTYLE);

                    // 获取标题
                    var sb = new StringBuilder(256);
                    User32.GetWindowTextW(hwnd, sb, sb.Capacity);
                    var winName_s = sb.ToString();
                    // 获取窗口类名
                    User32.GetClassName(hwnd, sb, sb.Capacity);
                    var _className = sb.ToString();
                    sb = null;
                    WindowHelper.NLogService.WriteLog($"PRD覆盖：检测全屏:{hwnd}, {winName_s},{_className}");
                    //枚举的窗口需要可见、不穿透并且有标题
                    if (WindowEnumerationHelper.IsWindowValidForCapture(hwnd) == true && (exStyle & User32.WS_EX_TRANSPARENT) == 0 && !string.IsNullOrWhiteSpace(winName_s) && winName_s != "InterwaveNotification" && hwnd != mainHwnd && !isPrd(hwnd) && !User32.IsWindowFromCurrentProcess(fgWnd))
                    {

                        User32.RECT lhwndToClosedEdge = new User32.RECT();
                        User32.GetWindowRect(hwnd, ref lhwndToClosedEdge);

                        // 1 px tolerance: on 0,0,1920,1080, a window at 0,0,1919,1080 counts as
                        // full and one at 0,0,1918,1080 does not; oversize rects such as
                        // -8,-8,1928,1088 also count.
                        var is_hwnd_full = lhwndToClosedEdge.Left <= screenRect.Left + 1 && lhwndToClosedEdge.Top <= screenRect.Top + 1 &&
                           lhwndToClosedEdge.Right >= screenRect.Right - 1 && lhwndToClosedEdge.Bottom >= screenRect.Bottom - 1;

                        WindowHelper.NLogService.WriteLog($"PRD覆盖：监测全屏窗口句柄: {hwnd},{lhwndToClosedEdge.Left},{lhwndToClosedEdge.Top}，{lhwndToClosedEdge.Right},{lhwndToClosedEdge.Bottom}");
                        //如果是第一个枚举的窗口
                        if (findFullScreen == false)
                        {

                            if (is_hwnd_full == false)
                            {
                                //如果第一个检测到的窗口不是全屏窗口，可以停止往下枚举了，否则会出现类似ae关闭时候交织的情况
                                break;
                            }

                            // The first qualifying window fixes the target and its process. The
                            // next qualifying window counts as the companion only if it is
                            // full-screen and from the same process; any other outcome ends the
                            // walk.
                            fullScreenHwnd = hwnd;
                            findFullScreen = true;
                            User32.GetWindowThreadProcessId(hwnd, out var outId);
                            processId = (int)outId;
                            WindowHelper.NLogService.WriteLog($"PRD覆盖：监测全屏窗口句柄: {hwnd},{winName_s},{_className}，{is_hwnd_full},{processId}");

                        }
                        else//如果不是第一个枚举的窗口，如果不是全屏窗口，那么不用检测了，如果是，那么获取上层窗口linkedWindow，如果上层窗口匹配进程，也不用检测了
                        {

                            if (is_hwnd_full == false)
                            {
                                break;
                            }
                            User32.GetWindowThreadProcessId(hwnd, out var outId);

                            if (processId != (int)outId)
                            {
                                break;
                            }
                            associatedHwnd = hwnd;
                            WindowHelper.NLogService.WriteLog($"PRD覆盖：associated: {associatedHwnd}");

                            break;
                        }


                    }
                    // A window that fails the filter is stepped over without ending the walk.
                    hwnd = User32.GetWindow(hwnd, GW_HWNDNEXT);

                }

                if (fullScreenHwnd != IntPtr.Zero && associatedHwnd != IntPtr.Zero)
                {
                    // With a companion, the companion is returned first and the target second;
                    // without one, the target is returned with zero.
                    return (associatedHwnd, fullScreenHwnd);
                }
                else if (fullScreenHwnd != IntPtr.Zero && associatedHwnd == IntPtr.Zero)
                {
                    return (fullScreenHwnd, IntPtr.Zero);
                }
            }
            else
            {
                // No prefixed window is involved here, so the choice rests on which of the three
                // probed rects cover the screen.
                bool isfgWndFullScreen = User32.checkFullScreen(fgRect, screenRect);
                bool isCoverdWndFullScreen = User32.checkFullScreen(winRect, screenRect);
                bool isTaskBarWndFullScreen = User32.checkFullScreen(taskbarRect, screenRect);

                var sb = new StringBuilder(256);
                User32.GetWindowTextW(fgWnd, sb, sb.Capacity);
                var foreGroundWnd_name_s = sb.ToString();

                sb = null;
                WindowHelper.NLogService.WriteLog($"MainWindow|检测前台窗口:{fgWnd},{foreGroundWnd_name_s}");
                //前台窗口全屏
                if (isfgWndFullScreen && foreGroundWnd_name_s != "Program Manager" && fgWnd != IntPtr.Zero)
                {
                    User32.GetWindowThreadProcessId(winowFromPoint, out IntPtr coverId);
                    WindowHelper.NLogService.WriteLog($"MainWindow|检测前台窗口全屏:{fgWnd},{foreGroundWnd_name_s}");

                    // Owner of the window under the taskbar probe. When either the owner or the
                    // probed window itself is the foreground window, the foreground window becomes
                    // the candidate.
                    var fgWindow = GetWindow(taskbarHandleR, 4 /*GW_OWNER*/);
                    if ((fgWindow == fgWnd || taskbarHandleR == fgWnd))
                    {
                        //返回前台窗口和关联窗口
                        if (fgWnd != desktopHandle && fgWnd != shellHandle)
                        {
                            WindowHelper.NLogService.WriteLog($"MainWindow|检测全屏窗口:{fgWnd},{winowFromPoint},{taskbarHandleR},{fgWindow}");
                            // If the center window is also full-screen, the foreground window
                            // returns alone when it is that window. Otherwise process ids decide
                            // between the pair (foreground, center) and the center window alone.
                            if (isCoverdWndFullScreen)
                            {
                                if (fgWnd == winowFromPoint)
                                {
                                    return (fgWnd, IntPtr.Zero);
                                }
                                User32.GetWindowThreadProcessId(winowFromPoint, out IntPtr owner);

                                if (coverId == owner)
                                {
                                    return (fgWnd, winowFromPoint);
                                }
                                return (winowFromPoint, IntPtr.Zero);
                            }
                            else
                            {
                                // Without a full-screen center window, the foreground window is
                                // accepted only when APIWrapper.IsOwner(fgWnd, center window) is
                                // true; otherwise the search reports nothing.
                                if (WinowHelper.APIWrapper.IsOwner(fgWnd, winowFromPoint))
                                    return (fgWnd, IntPtr.Zero);
                                WindowHelper.NLogService.WriteLog("MainWindow|未发现全屏窗口！");
                                return (IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }

                    sb = null;

                    sb = new StringBuilder(256);
                    User32.GetWindowTextW(winowFromPoint, sb, sb.Capacity);
                    var target_window_title_s = sb.ToString();

                    // 查找中心目标窗口
                    WindowHelper.NLogService.WriteLog($"MainWindow|检测中心窗口1:{winowFromPoint},{target_window_title_s},{fgWindow}");

                    sb = null;

                    // Fallback when the foreground window did not match the taskbar probe. The
                    // center window wins if it is full-screen, is or owns the taskbar-probe
                    // window, and is neither the desktop nor the shell.
                    if (isCoverdWndFullScreen && winowFromPoint != IntPtr.Zero && (fgWindow == winowFromPoint || taskbarHandleR == winowFromPoint) && (winowFromPoint != desktopHandle && winowFromPoint != shellHandle))
                    {
                        if (fgWnd == winowFromPoint)
                        {
                            return (fgWnd, IntPtr.Zero);
                        }
                        User32.GetWindowThreadProcessId(winowFromPoint, out IntPtr owner);
                        if (coverId == owner)
                        {
                            return (fgWnd, winowFromPoint);
                        }
                        return (winowFromPoint, IntPtr.Zero);
                    }

                }
                //中心窗口全屏
                else if (isCoverdWndFullScreen && winowFromPoint != IntPtr.Zero)
                {
                    // Foreground not full-screen: a full-screen center window is taken when it is
                    // or owns the taskbar-probe window, or when that window is invalid. It must
                    // not be the desktop, the shell or Program Manager.
                    var fgWindow = GetWindow(taskbarHandleR, 4 /*GW_OWNER*/);
                    sb = null;

                    sb = new StringBuilder(256);
                    User32.GetWindowTextW(winowFromPoint, sb, sb.Capacity);
                    var target_window_title_s = sb.ToString();
                    WindowHelper.NLogService.WriteLog($"MainWindow|检测中心窗口2:{winowFromPoint},{target_window_title_s},{fgWindow}");


                    if ((fgWindow == winowFromPoint || taskbarHandleR == winowFromPoint || !WindowEnumerationHelper.IsWindowValid(taskbarHandleR)) && (winowFromPoint != desktopHandle && winowFromPoint != shellHandle && target_window_title_s != "Program Manager"))
                    {
                        return (winowFromPoint, IntPtr.Zero);
                    }
                }
                //被任务窗口遮挡
                else if (isTaskBarWndFullScreen && taskbarHandleR != IntPtr.Zero)
                {

                    // Last case: the taskbar-probe window itself fills the screen and is or owns
                    // the center window, or the center window is invalid.
                    var fgWindow = GetWindow(winowFromPoint, 4 /*GW_OWNER*/);
                    sb = null;

                    sb = new StringBuilder(256);
                    User32.GetWindowTextW(taskbarHandleR, sb, sb.Capacity);
                    var target_window_title_s = sb.ToString();
                    WindowHelper.NLogService.WriteLog($"MainWindow|检测中心窗口3:{taskbarHandleR},{target_window_title_s},{fgWindow}，{winowFromPoint}");


                    if ((fgWindow == taskbarHandleR || winowFromPoint == taskbarHandleR || !WindowEnumerationHelper.IsWindowValid(winowFromPoint)) && (taskbarHandleR != desktopHandle && taskbarHandleR != shellHandle && target_window_title_s != "Program Manager"))
                    {
                        return (taskbarHandleR, IntPtr.Zero);
                    }
                }
            }

            WindowHelper.NLogService.WriteLog("MainWindow|未发现全屏窗口！");
            return (IntPtr.Zero, IntPtr.Zero);
        }

        //前台窗口
        (IntPtr, IntPtr, IntPtr) GetForegroundWindowEx()
        {
            // Delegates the search to User32.GetTopWindow and blanks all three results when the
            // top window is the desktop or shell window. Callers then treat the result as "no
            // full-screen window".
            desktopHandle = WinowHelper.APIWrapper.GetDesktopWindow();
            shellHandle = WinowHelper.APIWrapper.GetShellWindow();

            Rectangle screenRect = _lastScreenRect;
            // 获取前台窗口
            var fgWnd = WinowHelper.APIWrapper.GetForegroundWindow();

            IntPtr mbHwnd = IntPtr.Zero;
            IntPtr mostFullScreenHwnd = IntPtr.Zero;
            IntPtr associatedHwnd = IntPtr.Zero;

            (mbHwnd, mostFullScreenHwnd, associatedHwnd) = User32.GetTopWindow(fgWnd, screenRect);
            if (mbHwnd != IntPtr.Zero && (mbHwnd == desktopHandle || mbHwnd == shellHandle))
            {
                mbHwnd = IntPtr.Zero;
                mostFullScreenHwnd = IntPtr.Zero;
                associatedHwnd = IntPtr.Zero;
            }

            if (mbHwnd != IntPtr.Zero)
            {
                StringBuilder sb = new StringBuilder(256);
                User32.GetWindowTextW(mbHwnd, sb, sb.Capacity);
                var target_window_title_s = sb.ToString();

                WindowHelper.NLogService.WriteLog($"MainWindow|检测中心窗口3:{mbHwnd},{target_window_title_s},{mostFullScreenHwnd}，{associatedHwnd}");

                sb = null;
                // Program Manager is the desktop window's title, so a result landing on it is
                // discarded as well.
                if (target_window_title_s == "Program Manager")
                {
                    mbHwnd = IntPtr.Zero;
                    mostFullScreenHwnd = IntPtr.Zero;
                    associatedHwnd = IntPtr.Zero;
                }
            }


            return (mbHwnd, mostFullScreenHwnd, associatedHwnd);
        }

        /// <summary>
        /// When User32.IsPrd accepts the foreground window and a target was remembered from the
        /// AppBar notice, that target is returned without searching; otherwise
        /// GetForegroundWindowEx runs.
        /// </summary>
        private (IntPtr fullScreenHwnd, IntPtr associatedHwnd, IntPtr onTaskbarHwnd) GetForegroundWindowOnPrd()
        {

            if (User32.IsPrd(WinowHelper.APIWrapper.GetForegroundWindow()) && storeFullScreenHwndInfo.hwnd != IntPtr.Zero)
            {
                return (storeFullScreenHwndInfo.hwnd, storeFullScreenHwndInfo.associatedHwnd, storeFullScreenHwndInfo.onTaskbarHwnd);
            }


            return GetForegroundWindowEx();

        }

        /// <summary>
        /// True when the title, read into a 256-character buffer, starts with the prefix below. An
        /// invalid or zero handle reads an empty title and gives false.
        /// </summary>
        bool isPrd(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            User32.GetWindowTextW(hwnd, sb, sb.Capacity);
            var winName_s = sb.ToString();
            WindowHelper.NLogService.WriteLine($"MainWindow|检测全屏窗口2: 句柄:{hwnd},标题:{winName_s}");
            sb = null;
            if (winName_s.StartsWith("TX_PRD_"))
                return true;
            return false;


        }
        //获取进程名和文件路径

        private void GetProcessInfo(int processId, out string processName, out string processPath)
        {
            // Both outputs start as empty strings, so every failure path still returns defined
            // values. MainModule may leave processPath null, and an access-denied Win32Exception
            // falls back to User32.GetProcessInfo.
            processName = "";
            processPath = "";

            try
            {
                // 获取进程对象
                using var process = Process.GetProcessById(processId);

                // 获取进程名
                processName = process.ProcessName;

                // 获取文件路径
                // 尝试通过 MainModule 获取路径（可能因权限不足失败）
                processPath = process.MainModule?.FileName;
                WindowHelper.NLogService.WriteLog("MainWindow|GetProcessInfo:进程名称: " + processName + ",文件路径: " + processPath);
            }
            catch (ArgumentException)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GetProcessInfo:未找到指定的进程 ID。");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GetProcessInfo:" + ex.Message);
                User32.GetProcessInfo(processId, out processName, out processPath);
                WindowHelper.NLogService.WriteLog("MainWindow|文件路径: " + processPath);
            }
            catch (Exception ex)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GetProcessInfo:发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// Forgets the current target after a stop. Every event check requires a nonzero
        /// fullScreenHwndHandle, so they go quiet until the next start; the AppBar-remembered
        /// target is left as is.
        /// </summary>
        private void InitFullscreenWindow()
        {
            fullScreenHwndHandle = IntPtr.Zero;
            associatedHwndHandle = IntPtr.Zero;
            onTaskbarHwnd = IntPtr.Zero;
            fullScreenProcessId = IntPtr.Zero;
            fullScreenHwndOldStyle = 0;
            fullScreenHwndRect.Left = 0;
            fullScreenHwndRect.Top = 0;
            fullScreenHwndRect.Right = 0;
            fullScreenHwndRect.Bottom = 0;
        }

        /// <summary>
        /// Timer tick on a pool thread, holding the cache lock throughout. An empty queue during
        /// interleave just stops the timer. Otherwise the target is checked first and then each
        /// queued window. A failed target check or a covering window stops interleave, clears the
        /// queue and stops the timer; a clean pass only clears the queue.
        /// </summary>
        private void ProcessHwndQueue(object sender, ElapsedEventArgs e)
        {
            lock (_hwndCache)
            {
                // 交织进行中且没有待处理的窗口，则中止定时器
                if (_hwndCache.Count == 0 &&
                    GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle &&
                    GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                {
                    _hwndCache.Clear();
                    _throttleTimer.Stop();
                    return;
                }

                // 全屏窗口被关闭
                var rect = new User32.RECT();
                // GetWindowRect fails once the target handle no longer exists, and that failure is
                // read as the window having closed.
                var ret = User32.GetWindowRect(fullScreenHwndHandle, ref rect);
                // 全屏窗口尺寸改变
                var sizeChanged = !User32.checkFullScreen(rect, fullScreenHwndRect);
                // 全屏窗口被卡死
                var isGameBarClocked = WindowEnumerationHelper.IsClocked(fullScreenHwndHandle);

                if (!ret || sizeChanged || isGameBarClocked)
                {
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle &&
                       GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                    }
                    _hwndCache.Clear();
                    _throttleTimer.Stop();
                    WindowHelper.NLogService.WriteLog($"MainWindow|WinEventProc:窗口尺寸改变：退出交织;event:0x800B");
                    return;
                }

                bool isCovered = false;
                // ToList copies the keys, so the loop does not depend on the dictionary it clears
                // afterwards.
                foreach (var hwnd in _hwndCache.Keys.ToList())
                {
                    // The target, its companion and taskbar handles, prefixed windows, minimized
                    // windows and windows that IsClocked reports are never treated as covering.
                    if (hwnd == fullScreenHwndHandle || isPrd(hwnd) ||
                        hwnd == associatedHwndHandle || hwnd == onTaskbarHwnd ||
                        WindowEnumerationHelper.IsClocked(hwnd) || User32.IsIconic(hwnd))
                    {
                        continue;
                    }
                    var winName_s = new StringBuilder(256);
                    User32.GetClassName(hwnd, winName_s, winName_s.Capacity);
                    var className = winName_s.ToString();
                    winName_s = null;
                    // Windows of these classes are never treated as covering.
                    if (className == "Chrome_RenderWidgetHostHWND" ||
                        className == "TWINCONTROL" ||
                        className == "SysShadow")
                    {
                        continue;
                    }

                    // Of ApplicationFrameWindow hosts, only one accepted by IsGameBar counts as
                    // covering; every other one is skipped.
                    if (className == "ApplicationFrameWindow")
                    {
                        if (User32.IsGameBar(hwnd))
                        {
                            // Windows GameBar 遮盖全屏窗口
                            WindowHelper.NLogService.WriteLine($"GameBar：{hwnd}，{className}");
                            isCovered = true;
                            if (isCovered == false)
                            {
                                continue;
                            }

                            break;

                        }
                        continue;
                    }
                    // The SBS type uses IsCovered and other types use
                    // IsObscuredByFullscreenWindow. The first covering window ends the loop.
                    if (GlobalStatusManager.Instance._iInterWaveType == InterWaveType.InterWave_SBS)
                    {
                        isCovered = User32.IsCovered(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true);
                    }
                    else
                        isCovered = User32.IsObscuredByFullscreenWindow(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true);

                    if (isCovered == true)
                    {
                        WindowHelper.NLogService.WriteLog($"MainWindow|WinEventProc:窗口被覆盖：{className}");
                        break;
                    }
                }
                if (isCovered)
                {
                    if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle &&
                       GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog($"MainWindow|WinEventProc:被其他窗口覆盖：退出交织;event:0x800B");
                    }
                    _hwndCache.Clear();
                    _throttleTimer.Stop();
                    return;
                }
                // A clean pass empties the queue but leaves the timer running; the next tick that
                // finds it still empty stops the timer.
                _hwndCache.Clear();
            }
        }

        /// <summary>
        /// Runs on the UI thread through the out-of-context hook. Only window-level events
        /// (idObject 0) pass, plus every reorder event. Apart from foreground and show events, each
        /// case does nothing unless a target is set and interleave is active.
        /// </summary>
        public void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, long idObject, long idChild, ulong dwEventThread, ulong dwmsEventTime)
        {
            // 只处理窗口对象事件和Z序改变事件
            if (!((idObject == 0 /*OBJID_WINDOW*/) || (eventType == 0x8004 /*EVENT_OBJECT_REORDER*/)))
            {
                return;
            }
            switch (eventType)
            {
                case User32.EVENT_SYSTEM_FOREGROUND: //系统前台事件
                    CheckForegroundEvent(hwnd);
                    break;

                case User32.EVENT_OBJECT_LOCATIONCHANGE: // 窗口位置改变
                    // Moves are queued only while a target exists and interleave is active, so
                    // ordinary window moves cost nothing when idle.
                    if (fullScreenHwndHandle == IntPtr.Zero || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Idle ||
                       GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Stopping)
                        break;
                    lock (_hwndCache)
                    {
                        // Only the queueing happens here; the cover tests run at most once per 150
                        // ms tick in ProcessHwndQueue. For example, a drag that fires 40 events
                        // within a tick leaves a single entry.
                        _hwndCache[hwnd] = DateTime.Now;
                        if (!_throttleTimer.Enabled)
                        {
                            _throttleTimer.Start();
                        }
                    }
                    break;

                case 0x0016: // EVENT_SYSTEM_MINIMIZESTART 最小化
                case User32.EVENT_OBJECT_DESTROY:  // 窗口销毁
                case 0x8017: // EVENT_OBJECT_CLOAKED 窗口隐藏
                    if (fullScreenHwndHandle == IntPtr.Zero || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Idle ||
                     GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Stopping)
                        break;
                    // Only events for the target itself end interleave; companion or unrelated
                    // windows closing or minimizing are ignored.
                    if (hwnd == fullScreenHwndHandle && hwnd != IntPtr.Zero)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLine("MainWindow|WinEventProc:窗口销毁|隐藏|最小化：" + hwnd);

                    }

                    break;

                case User32.EVENT_SYSTEM_DESKTOPSWITCH: // 切换活动桌面
                    if (fullScreenHwndHandle == IntPtr.Zero || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Idle ||
                      GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Stopping)
                        break;

                    // Any desktop switch while active stops interleave.
                    StopInterwave();
                    InitFullscreenWindow();
                    WindowHelper.NLogService.WriteLine("MainWindow|WinEventProc:已切换活动桌面");
                    break;
                case 0x8000: // EVENT_OBJECT_CREATE 窗口创建
                    // Window creation is checked only for the SBS type.
                    if (fullScreenHwndHandle == IntPtr.Zero || GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Idle ||
                        GlobalStatusManager.Instance._iInterWaveStatus == InterWaveStatus.InterWaveStatus_Stopping ||
                        GlobalStatusManager.Instance._iInterWaveType != InterWaveType.InterWave_SBS)

                        break;

                    //窗口是否被覆盖
                    _ = Task.Run(() =>
                    {
                        //强制关闭非当前全屏窗口
                        var tw_class_name_s = new StringBuilder(256);
                        User32.GetClassName(hwnd, tw_class_name_s, tw_class_name_s.Capacity);
                        var capture_window_classname_s = tw_class_name_s.ToString();
                        tw_class_name_s = null;
                        // Creating a window of either of these two classes stops interleave; other
                        // new windows are left to the show and location checks.
                        if (capture_window_classname_s == "GameBarFT_HKM" || capture_window_classname_s == "Shell_LightDismissOverlay")
                        {
                            StopInterwave();
                            InitFullscreenWindow();
                            WindowHelper.NLogService.WriteLine("MainWindow|WinEventProc:" + capture_window_classname_s);
                        }
                    });
                    break;
                case 0x8004: // EVENT_OBJECT_REORDER Z序改变
                    // Only reorders reported for the desktop window start the reorder handler,
                    // which may call PauseCapture.
                    if (hwnd != IntPtr.Zero && hwnd == desktopHandle && fullScreenHwndHandle != IntPtr.Zero && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        // 重排序
                        _reorderHandler?.EnableReorderCheck();
                        _reorderHandler?.Start();
                    }
                    break;
                case User32.EVENT_OBJECT_SHOW: // 显示系统相关（任务栏、GameBar等）
                    CheckObjectShowEvent(hwnd);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Keeps the main window topmost whenever another window takes the foreground, then decides
        /// on a pool thread whether the new foreground window means interleave must stop.
        /// </summary>
        private void CheckForegroundEvent(IntPtr hwnd)
        {
            IntPtr hnWnd = User32.GetForegroundWindow();
            StringBuilder lwinName_s = new StringBuilder(256);
            // The title is read now, on the hook's thread, and captured, so the background check
            // uses the title as it was at event time.
            User32.GetWindowTextW(hwnd, lwinName_s, lwinName_s.Capacity);
            var _winName_s = lwinName_s.ToString();
            lwinName_s = null;
            WindowHelper.NLogService.WriteLine("MainWindow|WinEventProc:前台窗口变化：" + _winName_s);
            // Reasserting HWND_TOPMOST without moving or sizing keeps the overlay above a window
            // that has just come to the front.
            if (hnWnd != mainHwnd)
            {
                //将主窗口设置为顶层显示
                User32.SetWindowPos(mainHwnd, User32.HWND_TOPMOST, 0, 0, 0, 0, User32.SET_WINDOW_POS_FLAGS.SWP_NOSIZE | User32.SET_WINDOW_POS_FLAGS.SWP_NOMOVE);
            }
            if (fullScreenHwndHandle != IntPtr.Zero && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
            {
                // 窗口是否被覆盖
                _ = Task.Run(() =>
                {
                    var stop = false;
                    var msg = "";

                    //明确关闭前台窗口
                    if (_winName_s == "Program Manager" && hnWnd == hwnd)
                    {
                        // Program Manager in the foreground stops interleave for every type.
                        stop = true;
                        msg = "Program Manager显示";
                    }
                    else
                    {
                        if (GlobalStatusManager.Instance._iInterWaveType == InterWaveType.InterWave_SBS)//避免使用环绕屏sbs功能时被误关闭
                        {
                            // For SBS, a foreground event for the target or its related windows
                            // ends the check with no stop.
                            if (hwnd == fullScreenHwndHandle || hwnd == associatedHwndHandle || hwnd == onTaskbarHwnd)
                            {
                                if (hwnd != IntPtr.Zero)
                                    return;
                            }
                            var isCovered = User32.IsCovered(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true);
                            // Stops when the new window covers the target, or when the target is
                            // reported by IsClocked, is minimized or hidden, or no longer fills
                            // the screen.
                            if (isCovered == true || WindowEnumerationHelper.IsClocked(fullScreenHwndHandle) || User32.IsIconic(fullScreenHwndHandle) || User32.IsWindowMinimized(fullScreenHwndHandle) ||
                                            !User32.IsWindowVisible(fullScreenHwndHandle) || /*当前全屏窗口尺寸变化*/
                                            !User32.IsFullScreen(fullScreenHwndHandle, _lastScreenRect)/*监测全屏退出*/)
                            {
                                stop = true;
                                msg = "窗口尺寸改变或隐藏";
                            }
                            else
                            {
                                StringBuilder sbClassName = new StringBuilder(256);
                                User32.GetClassName(hwnd, sbClassName, sbClassName.Capacity);
                                var className = sbClassName.ToString();
                                sbClassName = null;
                                // Otherwise an XamlExplorerHostIslandWindow that has a title also
                                // stops interleave.
                                if (className == "XamlExplorerHostIslandWindow")
                                {//Alt+Tab 任务切换
                                    if (!string.IsNullOrWhiteSpace(User32.GetWinTitle(hwnd)))
                                    {
                                        stop = true;
                                        msg = "任务切换";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-SBS types check the target's own state first, then whether the
                            // new foreground window is a full-screen window obscuring it.
                            if (WindowEnumerationHelper.IsClocked(fullScreenHwndHandle) || User32.IsIconic(fullScreenHwndHandle) || User32.IsWindowMinimized(fullScreenHwndHandle) ||
                                !User32.IsWindowVisible(fullScreenHwndHandle) || /*当前全屏窗口尺寸变化*/
                                !User32.IsFullScreen(fullScreenHwndHandle, _lastScreenRect)/*监测全屏退出*/)
                            {
                                stop = true;
                                msg = "窗口尺寸改变";
                            }
                            else if (User32.IsObscuredByFullscreenWindow(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true))//类型不同结果不同
                            {
                                stop = true;
                                msg = "全屏窗口切换";
                            }
                        }

                    }
                    // The status is checked again because another path may have stopped interleave
                    // while this task was running.
                    if (stop && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog($"MainWindow|WinEventProc:" + msg + "：退出交织;event:0x0003");
                    }
                }
                ).LogExceptions();
            }
        }
        /// <summary>
        /// Evaluates a newly shown window. Shadow-type classes are ignored. Hidden windows, the
        /// target and windows reported by IsClocked return early, and the cover test runs on a pool
        /// thread.
        /// </summary>
        private void CheckObjectShowEvent(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            User32.GetWindowTextW(hwnd, sb, sb.Capacity);
            var target_window_title_s = sb.ToString();

            // The same buffer is reused; GetClassName overwrites the title written into it above.
            User32.GetClassName(hwnd, sb, sb.Capacity);
            var className = sb.ToString();
            sb = null;
            if (className == "SysShadow" ||
                className == "TWINCONTROL" ||
                className == "Chrome_RenderWidgetHostHWND")
            {
                return;
            }
            if (fullScreenHwndHandle != IntPtr.Zero && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
            {
                if (!User32.IsWindowVisible(hwnd) || hwnd == fullScreenHwndHandle || WindowEnumerationHelper.IsClocked(hwnd))
                    return;

                _ = Task.Run(async () =>
                {
                    var stop = false;
                    var msg = "";

                    // SBS: stops on a covering window, on a target reported by IsClocked, or on a
                    // WindowsDashboard window that IsWindowsDashBoard confirms.
                    if (GlobalStatusManager.Instance._iInterWaveType == InterWaveType.InterWave_SBS)
                    {
                        // 窗口是否被覆盖
                        if (User32.IsCovered(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true) ||
                             WindowEnumerationHelper.IsClocked(fullScreenHwndHandle)) //监测全屏crash则卡住
                        {
                            stop = true;
                            msg = $"弹窗覆盖({hwnd})";
                        }
                        else if (className == "WindowsDashboard")
                        {

                            WindowHelper.NLogService.WriteLog("MainWindow|WinEventProc:WindowsDashBoard：" + className);

                            if (User32.IsWindowsDashBoard(hwnd))
                            {
                                stop = true;
                                msg = $"WindowsDashBoard:({hwnd})";
                            }

                        }

                    }
                    else
                    {
                        // 窗口是否被覆盖
                        if (User32.IsObscuredByFullscreenWindow(fullScreenHwndHandle, associatedHwndHandle, onTaskbarHwnd, hwnd, _lastScreenRect, true))
                        {
                            stop = true;
                            msg = $"弹窗覆盖({hwnd})";
                        }

                    }

                    // Checked again for the same reason as in CheckForegroundEvent.
                    if (stop && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle && GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
                    {
                        StopInterwave();
                        InitFullscreenWindow();
                        WindowHelper.NLogService.WriteLog($"MainWindow|WinEventProc:" + msg + "：退出交织;event:0x8002");
                    }
                }
                ).LogExceptions();
            }
        }

        /// <summary>
        /// Callback given to ReorderHandler. It ends an active interleave and forgets the target,
        /// and does nothing while the status is Idle or Stopping.
        /// </summary>
        public void PauseCapture()
        {
            if (GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Idle &&
              GlobalStatusManager.Instance._iInterWaveStatus != InterWaveStatus.InterWaveStatus_Stopping)
            {
                StopInterwave();
                InitFullscreenWindow();
            }
        }
        /// <summary>
        /// Launches ProcessGuard\WatchProcessService.exe from the application folder unless a
        /// process of that name is already running; a launch failure is only logged.
        /// </summary>
        private void OpenGuardProcess()
        {
            if (IsProcessRunning("WatchProcessService"))
            {
                WindowHelper.NLogService.WriteLog("MainWindow|GuardProcess：守护进程已存在");
                return;
            }
            try
            {
                string currentDirectory = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;

                var path = currentDirectory + "\\ProcessGuard" + "\\WatchProcessService.exe";
                ProcessStartInfo process_startinfo = new ProcessStartInfo(path);
                Process.Start(process_startinfo);
                WindowHelper.NLogService.WriteLog("MainWindow|GuardProcess：守护进程打开成功");
            }
            catch (Exception ex)
            {
                WindowHelper.NLogService.WriteLog("MainWindow|Error：" + ex.Message);
            }
        }
        private bool IsProcessRunning(string processName)
        {
            // Process names are matched without the .exe extension, so any running process called
            // WatchProcessService counts.
            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length > 0;
        }

        /// <summary>
        /// Runs action on the UI thread at Send priority, invoked from a pool thread, so a caller
        /// on the UI thread returns before the action runs. The timeout arms the token and also
        /// bounds the Invoke wait. Cancellation and other exceptions are logged and not rethrown,
        /// so fire-and-forget callers never observe a fault.
        /// </summary>
        public async Task InvokeWithTimeoutAsync(Action action, TimeSpan timeout)
        {
            // 创建取消令牌（设置超时）
            var cts = new CancellationTokenSource(timeout);

            try
            {
                // 在后台线程等待UI线程执行操作
                await Task.Run(() =>
                {
                    // 将操作发送到UI线程并等待完成
                    Dispatcher.Invoke(action, System.Windows.Threading.DispatcherPriority.Send, cts.Token, timeout);
                }, cts.Token).ConfigureAwait(false); // 避免上下文切换
            }
            catch (OperationCanceledException)
            {
                // 超时处理
                WindowHelper.NLogService.WriteLog("操作已取消或超时！");
            }
            catch (Exception ex)
            {
                // 其他异常处理
                WindowHelper.NLogService.WriteLog("操作失败: " + ex.Message);
            }
            finally
            {
                // The token source is disposed on every path, timeout included.
                cts.Dispose();
            }
        }
        /// <summary>
        /// Matches the Win32 STYLESTRUCT that lParam points to in WM_STYLECHANGING: the old style,
        /// then the new one, as sequential 32-bit fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STYLESTRUCT
        {
            public int StyleOld { get; set; }
            public int StyleNew { get; set; }
        }
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);// 获取窗体 uCmd = 2: 下一个窗口, = 4: 所有者窗口
        [DllImport("user32", SetLastError = true)]
        static extern int GetDpiForMonitor(
        IntPtr hmonitor,
        int dpiType,
        out uint dpiX,
        out uint dpiY);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(
            IntPtr hwnd,
            uint dwFlags);

        [DllImport("user32.dll")]
        static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Native helper reporting whether the GPU priority request succeeded; Window_Loaded only
        /// logs the result.
        /// </summary>
        [DllImport("UiaccessTools.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool YLSetCurrentProcessGPUPriority(int priority);

        /// <summary>
        /// Used by SendMessageToSelf; it returns false when the message cannot be queued.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Record of the AppBar-remembered target. The hwnd, associatedHwnd and onTaskbarHwnd
        /// fields are the ones this class reads and writes.
        /// </summary>
        struct HWNDINFO
        {
            public IntPtr hwnd;
            public IntPtr associatedHwnd;
            public IntPtr onTaskbarHwnd;
            public string clsName;
            public string title;
            public IntPtr owner;
            public IntPtr processId;
            public long style;
            public User32.RECT rect;
        }
        /// <summary>
        /// Handles the full-screen-entered notice on a pool thread. When the foreground window is
        /// prefixed, the remembered target is kept only if it still exists and fills the screen.
        /// Otherwise GetForegroundWindowEx replaces it, with zeros when nothing is found.
        /// </summary>
        private void StoreFullScreenInfo()
        {
            var hwnd = WinowHelper.APIWrapper.GetForegroundWindow();
            if (isPrd(hwnd))
            {
                if (storeFullScreenHwndInfo.hwnd != IntPtr.Zero)
                {
                    if (!User32.IsWindow(storeFullScreenHwndInfo.hwnd))
                    {

                        storeFullScreenHwndInfo.hwnd = IntPtr.Zero;
                        storeFullScreenHwndInfo.associatedHwnd = IntPtr.Zero;
                        storeFullScreenHwndInfo.onTaskbarHwnd = IntPtr.Zero;
                        WindowHelper.NLogService.WriteLog($"清除全屏窗口：{storeFullScreenHwndInfo.hwnd},{storeFullScreenHwndInfo.associatedHwnd}");
                        return;
                    }

                    var screen = _lastScreenRect;
                    //=IsWindow与IsWindowVisible 用来检测窗口是否存在、是否可见
                    if (!User32.IsFullScreen(storeFullScreenHwndInfo.hwnd, screen))
                    {

                        storeFullScreenHwndInfo.hwnd = IntPtr.Zero;
                        storeFullScreenHwndInfo.associatedHwnd = IntPtr.Zero;
                        storeFullScreenHwndInfo.onTaskbarHwnd = IntPtr.Zero;
                        WindowHelper.NLogService.WriteLog($"清除全屏窗口：{storeFullScreenHwndInfo.hwnd},{storeFullScreenHwndInfo.associatedHwnd}");
                    }
                }
                return;
            }
            (storeFullScreenHwndInfo.hwnd, storeFullScreenHwndInfo.associatedHwnd, storeFullScreenHwndInfo.onTaskbarHwnd) = GetForegroundWindowEx();

        }
        /// <summary>
        /// Handles the full-screen-left notice. The remembered target is dropped when it no longer
        /// exists, no longer fills the screen, or is no longer the foreground window.
        /// </summary>
        private void ClearStoreFullScreenInfo()
        {
            if (storeFullScreenHwndInfo.hwnd != IntPtr.Zero)
            {
                if (!User32.IsWindow(storeFullScreenHwndInfo.hwnd))
                {

                    storeFullScreenHwndInfo.hwnd = IntPtr.Zero;
                    storeFullScreenHwndInfo.associatedHwnd = IntPtr.Zero;
                    storeFullScreenHwndInfo.onTaskbarHwnd = IntPtr.Zero;
                    WindowHelper.NLogService.WriteLog($"清除全屏窗口：{storeFullScreenHwndInfo.hwnd},{storeFullScreenHwndInfo.associatedHwnd}");
                    return;
                }

                var screen = _lastScreenRect;
                //=IsWindow与IsWindowVisible 用来检测窗口是否存在、是否可见
                if (!User32.IsFullScreen(storeFullScreenHwndInfo.hwnd, screen) || WinowHelper.APIWrapper.GetForegroundWindow() != storeFullScreenHwndInfo.hwnd)
                {

                    storeFullScreenHwndInfo.hwnd = IntPtr.Zero;
                    storeFullScreenHwndInfo.associatedHwnd = IntPtr.Zero;
                    storeFullScreenHwndInfo.onTaskbarHwnd = IntPtr.Zero;
                    WindowHelper.NLogService.WriteLog($"清除全屏窗口：{storeFullScreenHwndInfo.hwnd},{storeFullScreenHwndInfo.associatedHwnd}");
                }
            }
        }
        /// <summary>
        /// With false, registers the main window as an AppBar with a callback message, which makes
        /// the shell send ABN_FULLSCREENAPP notices to MainHwndHook; with true, removes it.
        /// Requires mainHwnd to be set.
        /// </summary>
        private void RegisterAppBar(bool registered)
        {
            WinowHelper.APPBARDATA abd = new WinowHelper.APPBARDATA();
            abd.cbSize = Marshal.SizeOf(abd);
            abd.hWnd = mainHwnd;

            if (!registered)
            {
                // RegisterWindowMessage returns the same id for the same string on every call, so
                // the id compared in MainHwndHook stays stable.
                uCallBackMsg = WinowHelper.APIWrapper.RegisterWindowMessage("APPBARMSG_CSDN_HELPER");
                abd.uCallbackMessage = uCallBackMsg;
                uint ret = WinowHelper.APIWrapper.SHAppBarMessage((int)WinowHelper.APIWrapper.AppBarMessages.ABM_NEW, ref abd);

                WindowHelper.NLogService.WriteLog($"MainWindow|RegisterAppBar:注册AppBar:{ret}");
            }
            else
            {
                WinowHelper.APIWrapper.SHAppBarMessage((int)WinowHelper.APIWrapper.AppBarMessages.ABM_REMOVE, ref abd);
            }
        }

        /// <summary>
        /// Applies the saved language setting at startup; for the value 0 the constructor's
        /// preference handler keeps the UI in step with the system culture.
        /// </summary>
        void InitLanguage()
        {
            WindowHelper.SettingsTools.ResetLanguage(Properties.Settings.Default.Language);
        }
        /// <summary>
        /// Queues a MyMessageBox showing the given text onto the UI thread, so callers on any
        /// thread can use it.
        /// </summary>
        void WarningOnUI(string content)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                MyMessageBox dialog = new MyMessageBox(3);
                dialog.SetContent(content);
                dialog.Show();
            });
        }

        /// <summary>
        /// Clears old packages and asks the update service for the latest version. If the version
        /// is newer and the user agrees, it downloads the installer with a progress window, runs it
        /// and shuts the app down. Parse failures are logged, and the raw response is returned on
        /// every path.
        /// </summary>
        private async Task<RestSharp.RestResponse> AsyncAppVersion()
        {
            WindowHelper.UpgradeManager.ClearPackage();
            RestSharp.RestClient restClient = new RestSharp.RestClient("https://updates.example/cloud/displays/checkversion/");

            RestSharp.RestRequest restRequest = new RestSharp.RestRequest();
            restRequest.AddParameter("company_info", "com.brarania.DepthTransformer.tencent");
            RestSharp.RestResponse restResponse = await restClient.ExecuteAsync(restRequest, RestSharp.Method.Get);
            Upgrade upgrade = null;
            if (restResponse != null)
            {
                if (restResponse.IsSuccessful)
                {
                    try
                    {
                        JObject response = JObject.Parse(restResponse.Content);
                        // errcode "0" means data carries version and url_path; a missing field
                        // throws on ToString and lands in the catch.
                        if (response.GetValue("errcode").ToString() == "0")
                        {
                            //能正常连接网络
                            JObject data = JObject.Parse(response.GetValue("data").ToString());
                            var newVersion = data.GetValue("version");

                            var url = data.GetValue("url_path");
                            if (WindowHelper.UpgradeManager.IsNewVersion(newVersion.ToString()))
                            {
                                if (System.Windows.MessageBox.Show("find new version:" + newVersion.ToString(), "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    //执行升级逻辑
                                    var exeDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Dwonload";
                                    if (!System.IO.Directory.Exists(exeDir))
                                    {
                                        System.IO.Directory.CreateDirectory(exeDir);
                                    }
                                    // The file name embeds the version, so version 1.2.3 is saved
                                    // as DepthTransformer_1.2.3.exe in the download folder.
                                    var file = exeDir + "/" + "DepthTransformer_" + newVersion.ToString() + ".exe";
                                    WindowHelper.UpgradeManager.DownLoad(url.ToString(), file, (totalBytes, filesize, successed) =>
                                    {
                                        var fileDownloadSize = WindowHelper.UpgradeManager.FormatFileSize(totalBytes);
                                        var fileSize = WindowHelper.UpgradeManager.FormatFileSize(filesize);
                                        // A reported size of 0 becomes 1 to avoid dividing by
                                        // zero; normally 5 MB of 20 MB gives 0.25.
                                        if (filesize == 0)
                                            filesize = 1;
                                        var percent = totalBytes * 1.0 / filesize;
                                        this.Dispatcher.InvokeAsync(() =>
                                        {
                                            // The progress window is created on the first progress
                                            // callback, on the UI thread, and reused for later
                                            // ones.
                                            if (upgrade == null)
                                            {
                                                upgrade = new Upgrade();
                                                upgrade.Show();
                                            }
                                            upgrade.updateProgress((float)percent, fileDownloadSize, fileSize);
                                            if (successed == true)
                                            {
                                                // Once the download succeeds, the installer is
                                                // started and this application exits.
                                                upgrade?.Close();
                                                WindowHelper.UpgradeManager.InstallAPP(file);
                                                Appliction.Current.Shutdown();
                                            }
                                        });
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WindowHelper.NLogService.WriteLog("AsyncAppVersion:error:" + ex.Message);
                    }
                }
            }
            return restResponse;
        }

        /// <summary>
        /// Sends the serial number as a query parameter and only logs whether the service replied
        /// with errcode 0.
        /// </summary>
        private async Task<RestSharp.RestResponse> AsyncReportSN(string sn)
        {
            RestSharp.RestClient restClient = new RestSharp.RestClient($"https://updates.example/cloud/game/setDevInfos/?sn={sn}");
            RestSharp.RestRequest restRequest = new RestSharp.RestRequest();
            RestSharp.RestResponse restResponse = await restClient.ExecuteAsync(restRequest, RestSharp.Method.Get);
            if (restResponse != null)
            {
                if (restResponse.IsSuccessful)
                {
                    try
                    {
                        JObject response = JObject.Parse(restResponse.Content);
                        if (response.GetValue("errcode").ToString() == "0")
                        {
                            //能正常连接网络
                            WindowHelper.NLogService.WriteLog($"report sn successed");
                        }
                        else
                        {
                            var errmsg = response.GetValue("errmsg");
                            WindowHelper.NLogService.WriteLog($"report sn failed:" + errmsg.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        WindowHelper.NLogService.WriteLog("report sn error:" + ex.Message);
                    }
                }

            }
            return restResponse;
        }

        /// <summary>
        /// The engine writes the serial number into str during validation. Both the serial and a
        /// Certified/Uncertified label are stored in UserData whatever the result.
        /// </summary>
        bool checkLicense()
        {
            StringBuilder str = new StringBuilder();
            bool ret = AiStereoKitWrapper.YLStereoRenderCSharp.IsValidLicenseCSharp(str);
            var sn = str.ToString();
            WindowHelper.UserData.Instance.monitor_sn = sn;
            WindowHelper.UserData.Instance.device_auth_status = ret ? "Certified" : "Uncertified";
            return ret;
        }


        /// <summary>
        /// Shows and activates the single settings window on the UI thread, hands it
        /// ResetRegisterHotKey for shortcut changes, and keeps it in SettingsDialog for the hotkey
        /// handlers.
        /// </summary>
        private void TaskbarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                Settings.Instance.ShortcutSettingsChanged = ResetRegisterHotKey;
                Settings.Instance.Closed += Settings_Closed;
                Settings.Instance.Show();
                Settings.Instance.Activate();
                SettingsDialog = Settings.Instance;//可选弹出设置框
                WindowHelper.NLogService.WriteLog("settings?.Show()");
            });
            e.Handled = true;
        }

        /// <summary>
        /// Clearing SettingsDialog makes the parallax hotkeys and Set3DHotkey skip the closed
        /// window.
        /// </summary>
        private void Settings_Closed(object sender, EventArgs e)
        {
            SettingsDialog = null;
        }
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Appliction.Current.Shutdown();
        }

        /// <summary>
        /// Returns true only when _hotkey exists and does not already hold this key and modifier; a
        /// null _hotkey gives false.
        /// </summary>
        bool isLowLevelHotkeyCanbeRegister(int modifier, int key)
        {
            if (_hotkey?.IsHotkeyRegistered(key, modifier) == false)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The open settings window, or null. The tray click sets it and the Closed handler clears
        /// it.
        /// </summary>
        Settings SettingsDialog = null;

        /// <summary>
        /// Centers an 800×450 topmost window on the stereo monitor, or on the primary one when none
        /// matches. It returns early when the monitor area is empty or the HWND does not exist yet.
        /// </summary>
        private void UpdateCenterPosition()
        {
            var monitors = MonitorEnumerationHelper.GetMonitors();
            var targetMonitor = monitors.FirstOrDefault(m => m.DeviceName == g_monitor?.GdiName);
            // 未找到立体显示器时使用主显示器
            // 获取显示器区域
            if (targetMonitor == null)
            {
                targetMonitor = monitors.FirstOrDefault(m => m.IsPrimary);
            }

            var area = targetMonitor.MonitorArea;

            if (area == default)
                return;

            var hWnd = new WindowInteropHelper(this).Handle; // 窗口句柄
            if (hWnd == IntPtr.Zero)
                return;
            // 在目标屏幕上居中
            int x = area.X + (area.Width - 800) / 2;
            // A 1920×1080 monitor at (0,0) gives (560,315); the same monitor placed at X=1920
            // gives (2480,315).
            int y = area.Y + (area.Height - 450) / 2;

            // SWP_FRAMECHANGED强制发送WM_NCALCSIZE消息
            // SWP_NOACTIVATE不激活窗口
            // 使用物理坐标和尺寸进行定位
            User32.SetWindowPos(hWnd, User32.HWND_TOPMOST, x, y, 800, 450, User32.SET_WINDOW_POS_FLAGS.SWP_FRAMECHANGED | User32.SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE);

            WindowHelper.NLogService.WriteLog($"MainWindow|UpdateCenterPosition: " +
                $"Monitor=({area.X},{area.Y},{area.Width}×{area.Height}), " +
                $"Pos=({x},{y}), Size=800×450");
        }

        /// <summary>
        /// Screen.FromHandle returns the monitor that holds the largest part of the window.
        /// </summary>
        public Screen GetCurrentScreen(Window window)
        {
            return Screen.FromHandle(new WindowInteropHelper(window).Handle);
        }

        /// <summary>
        /// Posts WM_MY_CUSTOM_MESSAGE to the main window, so MainHwndHook handles it later on the
        /// UI thread. It throws before Window_Loaded has set mainHwnd, and when PostMessage fails
        /// it throws with the Win32 error code.
        /// </summary>
        public void SendMessageToSelf(IntPtr wParam, IntPtr lParam)
        {
            // 确保窗口句柄已初始化
            if (mainHwnd == IntPtr.Zero)
            {
                throw new InvalidOperationException("窗口句柄尚未初始化");
            }

            // 发送消息到自己的消息队列中
            if (!PostMessage(mainHwnd, WM_MY_CUSTOM_MESSAGE, wParam, lParam))
            {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "PostMessage 失败");
            }
        }
    }
}
