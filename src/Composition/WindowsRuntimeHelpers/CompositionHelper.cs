using System;
using System.Runtime.InteropServices;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;

namespace DepthTransformer.Composition.WindowsRuntimeHelpers
{
    /// <summary>
    /// The compositor's native interop: a composition target on a Win32 window and a composition
    /// surface over a DXGI swap chain.
    /// </summary>
    public static class CompositionHelper
    {
        [ComImport]
        [Guid("29E691FA-4567-4DCA-B319-D0F207EB6807")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICompositorDesktopInterop
        {
            IntPtr CreateDesktopWindowTarget(IntPtr hwndTarget, [MarshalAs(UnmanagedType.Bool)] bool isTopmost);
        }

        /// <summary>
        /// Only the first two methods are declared; the first keeps the second's place in the vtable.
        /// </summary>
        [ComImport]
        [Guid("25297D5C-3AD4-4C9C-B5CF-E36A38512330")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICompositorInterop
        {
            ICompositionSurface CreateCompositionSurfaceForHandle(IntPtr swapChain);

            ICompositionSurface CreateCompositionSurfaceForSwapChain(IntPtr swapChain);
        }

        /// <summary>
        /// A composition target drawn over (isTopmost) or under the window's own content.
        /// </summary>
        public static DesktopWindowTarget CreateDesktopWindowTarget(this Compositor compositor, IntPtr hwnd, bool isTopmost)
        {
            var interop = (ICompositorDesktopInterop)(object)compositor;
            var targetPointer = interop.CreateDesktopWindowTarget(hwnd, isTopmost);
            var target = Marshal.GetObjectForIUnknown(targetPointer) as DesktopWindowTarget;
            Marshal.Release(targetPointer);
            return target;
        }

        /// <summary>
        /// A surface that shows what is presented to the swap chain.
        /// </summary>
        public static ICompositionSurface CreateCompositionSurfaceForSwapChain(this Compositor compositor, SharpDX.DXGI.SwapChain1 swapChain)
        {
            var interop = (ICompositorInterop)(object)compositor;
            return interop.CreateCompositionSurfaceForSwapChain(swapChain.NativePointer);
        }
    }
}
