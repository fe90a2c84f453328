/*
 * Turns a window or monitor handle into a Windows.Graphics.Capture item: GraphicsCaptureItem's
 * activation factory is cast to its native interop interface, whose create call returns a raw
 * pointer for the requested IID, and ToItem wraps that pointer and drops its extra reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;

namespace DepthTransformer.Composition.WindowsRuntimeHelpers
{
    /// <summary>
    /// Creates capture items for a window or a monitor through the capture item's interop factory.
    /// </summary>
    public static class CaptureHelper
    {
        /// <summary>
        /// IID of Windows.Graphics.Capture.IGraphicsCaptureItem.
        /// </summary>
        private static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        /// <summary>
        /// The method order must match the native vtable; the methods return IntPtr so that ToItem
        /// controls the reference count.
        /// </summary>
        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);

            IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
        }

        public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
        {
            // The readonly field is copied to a local because it cannot be passed by ref.
            var guid = GraphicsCaptureItemGuid;
            return ToItem(GetInterop().CreateForWindow(hwnd, ref guid));
        }

        public static GraphicsCaptureItem CreateItemForMonitor(IntPtr hmon)
        {
            var guid = GraphicsCaptureItemGuid;
            return ToItem(GetInterop().CreateForMonitor(hmon, ref guid));
        }

        private static IGraphicsCaptureItemInterop GetInterop()
        {
            return (IGraphicsCaptureItemInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
        }

        private static GraphicsCaptureItem ToItem(IntPtr itemPointer)
        {
            var item = Marshal.GetObjectForIUnknown(itemPointer) as GraphicsCaptureItem;
            // The RCW holds its own reference, so the one returned by the create call is released
            // here.
            Marshal.Release(itemPointer);
            return item;
        }
    }
}
