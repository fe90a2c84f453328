using AiStereoKitWrapper;
using DepthTransformer.Composition.WindowsRuntimeHelpers;
using DepthTransformer.EventBus;
using DepthTransformer.Properties;
using DepthTransformer.WindowHelper;
using SharpDX;
using SharpDX.Direct3D;
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI.Composition;
using static DepthTransformer.EventBus.LocalEnumeration;
using D3D11 = SharpDX.Direct3D11;
using DXGI = SharpDX.DXGI;
using Screen = System.Windows.Forms.Screen;

namespace DepthTransformer.CaptureSampleCore
{
    /// <summary>
    /// The capture pipeline behind the overlay: each captured frame goes through the stereo engine
    /// into a swap chain that Visual shows. Frames come from Windows.Graphics.Capture, or, where
    /// the system has no capture item to offer, from DXGI desktop duplication. The content's mode
    /// is reported on the event bus with the first frame rendered in it.
    /// </summary>
    public class BasicSampleApplication : IDisposable
    {
        private const int BufferCount = 2;
        private const int FrameTimeoutMilliseconds = 200;

        private readonly Compositor _compositor;
        private readonly CompositionSurfaceBrush _brush;
        private readonly SpriteVisual _content;

        private D3D11.Device _d3dDevice;
        private IDirect3DDevice _device;
        private DXGI.SwapChain1 _swapChain;
        private int _swapChainWidth;
        private int _swapChainHeight;

        private Direct3D11CaptureFramePool _framePool;
        private GraphicsCaptureSession _session;
        private SizeInt32 _lastSize;

        private DXGI.OutputDuplication _duplication;
        private CancellationTokenSource _duplicationCts;
        private Task _duplicationTask;

        private volatile LocalEventPublisher _eventBus;
        private volatile InterWaveType _interWaveType = InterWaveType.InterWave_AI;
        private volatile InterWaveType _reportedType = InterWaveType.InterWave_None;
        private volatile float _intensity;
        private volatile float _zeroPlane;

        public BasicSampleApplication(Compositor compositor)
        {
            _compositor = compositor;

            _brush = compositor.CreateSurfaceBrush();
            _brush.Stretch = CompositionStretch.Uniform;
            _brush.HorizontalAlignmentRatio = 0.5f;
            _brush.VerticalAlignmentRatio = 0.5f;

            _content = compositor.CreateSpriteVisual();
            _content.RelativeSizeAdjustment = Vector2.One;
            _content.Brush = _brush;
        }

        /// <summary>
        /// What the stereo picture is drawn into; the overlay inserts it under its root visual.
        /// </summary>
        public Visual Visual => _content;

        public void SetEventBus(LocalEventPublisher eventBus)
        {
            _eventBus = eventBus;
        }

        /// <summary>
        /// Depth intensity and zero plane, handed to the engine with every frame; each start takes
        /// the stored ones.
        /// </summary>
        public void SetParax(float intensity, float zeroPlane)
        {
            _intensity = intensity;
            _zeroPlane = zeroPlane;
        }

        /// <summary>
        /// The mode to render in. Content of unknown mode (None) is taken as 2D and converted by the
        /// engine.
        /// </summary>
        public void SetInterwaveStatus(InterWaveType type)
        {
            _interWaveType = type == InterWaveType.InterWave_None ? InterWaveType.InterWave_AI : type;
        }

        /// <summary>
        /// The running capture's content changed: its mode is set and reported again with the next
        /// frame.
        /// </summary>
        public void ResetCurrentInterwaveStatus(InterWaveType type)
        {
            SetInterwaveStatus(type);
            _reportedType = InterWaveType.InterWave_None;
        }

        /// <summary>
        /// Switches between side-by-side 3D and AI conversion.
        /// </summary>
        public void FlipInterWaveType()
        {
            SetInterwaveStatus(_interWaveType == InterWaveType.InterWave_SBS ? InterWaveType.InterWave_AI : InterWaveType.InterWave_SBS);
        }

        /// <summary>
        /// Captures a window or monitor through Windows.Graphics.Capture, without the capture border
        /// where the system allows it.
        /// </summary>
        public void StartCapture(GraphicsCaptureItem item)
        {
            ReleaseCapture();
            SetParax(Settings.Default.stereo_parax, Settings.Default.zero_panel);
            try
            {
                EnsureDevice();
                CreateSwapChain(item.Size.Width, item.Size.Height);
                _lastSize = item.Size;
                _framePool = Direct3D11CaptureFramePool.Create(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, BufferCount, item.Size);
                _framePool.FrameArrived += OnFrameArrived;
                _session = _framePool.CreateCaptureSession(item);
                HideCaptureBorder(_session);
                _session.StartCapture();
                NLogService.WriteLog($"BasicSampleApplication|capture started: {item.DisplayName}");
            }
            catch (Exception ex)
            {
                ReleaseCapture();
                ReportStartError("StartCapture(item)", ex);
            }
        }

        /// <summary>
        /// Captures, by DXGI desktop duplication on a background loop, the monitor the overlay
        /// covers: ScreenCaptureWindow places the overlay on the main window's monitor.
        /// </summary>
        public void StartCapture()
        {
            ReleaseCapture();
            SetParax(Settings.Default.stereo_parax, Settings.Default.zero_panel);
            try
            {
                EnsureDevice();
                using (var output = FindOutput(GetMainWindowScreen().DeviceName))
                using (var output1 = output.QueryInterface<DXGI.Output1>())
                {
                    var bounds = output.Description.DesktopBounds;
                    CreateSwapChain(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
                    _duplication = output1.DuplicateOutput(_d3dDevice);
                }
                var duplication = _duplication;
                _duplicationCts = new CancellationTokenSource();
                var token = _duplicationCts.Token;
                _duplicationTask = Task.Run(() => DuplicateFrames(duplication, token));
                NLogService.WriteLog("BasicSampleApplication|desktop duplication started");
            }
            catch (Exception ex)
            {
                ReleaseCapture();
                ReportStartError("StartCapture()", ex);
            }
        }

        /// <summary>
        /// Stops capturing; the next capture reports its mode anew.
        /// </summary>
        public void StopCapture()
        {
            ReleaseCapture();
            _reportedType = InterWaveType.InterWave_None;
        }

        /// <summary>
        /// Drops the Direct3D device after a failed start, so that the next start runs on a new one.
        /// </summary>
        public void ResetDevice()
        {
            ReleaseCapture();
            ReleaseDevice();
            NLogService.WriteLog("BasicSampleApplication|device reset");
        }

        public void Dispose()
        {
            ReleaseCapture();
            ReleaseDevice();
            _content.Dispose();
            _brush.Dispose();
        }

        private void EnsureDevice()
        {
            if (_d3dDevice == null)
            {
                _d3dDevice = new D3D11.Device(DriverType.Hardware, D3D11.DeviceCreationFlags.BgraSupport);
                _device = Direct3D11Helper.CreateDirect3DDeviceFromSharpDXDevice(_d3dDevice);
            }
        }

        private void ReleaseDevice()
        {
            _device?.Dispose();
            _device = null;
            _d3dDevice?.Dispose();
            _d3dDevice = null;
        }

        /// <summary>
        /// A swap chain for composition on the device's own DXGI factory, shown through the brush.
        /// </summary>
        private void CreateSwapChain(int width, int height)
        {
            var description = new DXGI.SwapChainDescription1
            {
                Width = width,
                Height = height,
                Format = DXGI.Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new DXGI.SampleDescription(1, 0),
                Usage = DXGI.Usage.RenderTargetOutput,
                BufferCount = BufferCount,
                Scaling = DXGI.Scaling.Stretch,
                SwapEffect = DXGI.SwapEffect.FlipSequential,
                AlphaMode = DXGI.AlphaMode.Ignore,
                Flags = DXGI.SwapChainFlags.None
            };
            using (var dxgiDevice = _d3dDevice.QueryInterface<DXGI.Device>())
            using (var adapter = dxgiDevice.Adapter)
            using (var factory = adapter.GetParent<DXGI.Factory2>())
            {
                _swapChain = new DXGI.SwapChain1(factory, _d3dDevice, ref description);
            }
            _swapChainWidth = width;
            _swapChainHeight = height;
            _brush.Surface = _compositor.CreateCompositionSurfaceForSwapChain(_swapChain);
        }

        /// <summary>
        /// ScreenCaptureWindow captures through an item only on builds that have IsBorderRequired
        /// (IsSupportWGCAndSupportBorderRequired, or Windows 11 for a window).
        /// </summary>
        private static void HideCaptureBorder(GraphicsCaptureSession session)
        {
            try
            {
                session.IsBorderRequired = false;
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("BasicSampleApplication|capture border stays: " + ex.Message);
            }
        }

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            // The current pool is read rather than sender, so that an event queued before a
            // restart cannot reach a released pool.
            var framePool = _framePool;
            if (framePool == null)
            {
                return;
            }
            try
            {
                using (var frame = framePool.TryGetNextFrame())
                {
                    if (frame == null)
                    {
                        return;
                    }
                    using (var texture = Direct3D11Helper.CreateSharpDXTexture2D(frame.Surface))
                    {
                        RenderFrame(texture);
                    }
                    // A resized source gets buffers of its new size from the next frame on.
                    if (frame.ContentSize.Width != _lastSize.Width || frame.ContentSize.Height != _lastSize.Height)
                    {
                        _lastSize = frame.ContentSize;
                        framePool.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, BufferCount, _lastSize);
                    }
                }
            }
            catch (Exception ex)
            {
                ReleaseCapture();
                ReportStartError("capture frame", ex);
            }
        }

        private void DuplicateFrames(DXGI.OutputDuplication duplication, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    DXGI.Resource resource;
                    try
                    {
                        duplication.AcquireNextFrame(FrameTimeoutMilliseconds, out _, out resource);
                    }
                    catch (SharpDXException ex) when (ex.ResultCode.Code == DXGI.ResultCode.WaitTimeout.Result.Code)
                    {
                        // The desktop did not change.
                        continue;
                    }
                    try
                    {
                        using (resource)
                        using (var texture = resource.QueryInterface<D3D11.Texture2D>())
                        {
                            RenderFrame(texture);
                        }
                    }
                    finally
                    {
                        duplication.ReleaseFrame();
                    }
                }
            }
            catch (Exception ex)
            {
                // Access is lost on a mode change or the secure desktop, the device on a driver
                // reset: the window then starts again on a new device.
                if (!token.IsCancellationRequested)
                {
                    ReportStartError("desktop duplication", ex);
                }
            }
        }

        /// <summary>
        /// The engine renders the frame into the swap chain's back buffer, which is then presented.
        /// </summary>
        private void RenderFrame(D3D11.Texture2D input)
        {
            var description = input.Description;
            if (description.Width != _swapChainWidth || description.Height != _swapChainHeight)
            {
                _swapChain.ResizeBuffers(BufferCount, description.Width, description.Height, DXGI.Format.B8G8R8A8_UNorm, DXGI.SwapChainFlags.None);
                _swapChainWidth = description.Width;
                _swapChainHeight = description.Height;
            }
            var type = _interWaveType;
            using (var backBuffer = _swapChain.GetBackBuffer<D3D11.Texture2D>(0))
            {
                int status = YLStereoRenderCSharp.RenderStereoFrameCSharp(_d3dDevice.ImmediateContext.NativePointer, input.NativePointer, backBuffer.NativePointer, (int)type, _intensity, _zeroPlane);
                if (status != 0)
                {
                    throw new InvalidOperationException($"stereo engine render failed: {status}");
                }
            }
            _swapChain.Present(0, DXGI.PresentFlags.None);

            if (type != _reportedType)
            {
                _reportedType = type;
                _eventBus?.Publish("InterWaveStatusChanged", (int)type);
            }
        }

        private void ReleaseCapture()
        {
            if (_duplicationTask != null)
            {
                _duplicationCts.Cancel();
                _duplicationTask.Wait();
                _duplicationTask = null;
                _duplicationCts.Dispose();
                _duplicationCts = null;
            }
            _duplication?.Dispose();
            _duplication = null;

            if (_framePool != null)
            {
                _framePool.FrameArrived -= OnFrameArrived;
            }
            _session?.Dispose();
            _session = null;
            _framePool?.Dispose();
            _framePool = null;

            _brush.Surface = null;
            _swapChain?.Dispose();
            _swapChain = null;
        }

        private void ReportStartError(string stage, Exception ex)
        {
            NLogService.WriteLog($"BasicSampleApplication|{stage} failed: {ex.Message}");
            _eventBus?.Publish("StartInterWave_error", ex.HResult);
        }

        private static Screen GetMainWindowScreen()
        {
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            var hwnd = mainWindow == null ? IntPtr.Zero : new WindowInteropHelper(mainWindow).Handle;
            return hwnd == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(hwnd);
        }

        /// <summary>
        /// The output of the given display on the device's adapter; desktop duplication needs both
        /// on the same adapter.
        /// </summary>
        private DXGI.Output FindOutput(string deviceName)
        {
            using (var dxgiDevice = _d3dDevice.QueryInterface<DXGI.Device>())
            using (var adapter = dxgiDevice.Adapter)
            {
                for (int i = 0; i < adapter.GetOutputCount(); i++)
                {
                    var output = adapter.GetOutput(i);
                    if (string.Equals(output.Description.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        return output;
                    }
                    output.Dispose();
                }
            }
            throw new InvalidOperationException($"{deviceName} is not on the Direct3D device's adapter");
        }
    }
}
