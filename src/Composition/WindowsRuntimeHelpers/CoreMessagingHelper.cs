using System.Runtime.InteropServices;

namespace DepthTransformer.Composition.WindowsRuntimeHelpers
{
    /// <summary>
    /// Gives a desktop program's thread the DispatcherQueue that Windows.UI.Composition and the
    /// capture frame pool need.
    /// </summary>
    public static class CoreMessagingHelper
    {
        private const int DQTYPE_THREAD_CURRENT = 2;
        private const int DQTAT_COM_STA = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;
            public int apartmentType;
        }

        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, [MarshalAs(UnmanagedType.IUnknown)] out object dispatcherQueueController);

        /// <summary>
        /// The queue runs on the calling thread's message loop; the caller keeps the returned
        /// controller alive as long as the queue is needed.
        /// </summary>
        public static object CreateDispatcherQueueControllerForCurrentThread()
        {
            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf(typeof(DispatcherQueueOptions)),
                threadType = DQTYPE_THREAD_CURRENT,
                apartmentType = DQTAT_COM_STA
            };
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out object controller));
            return controller;
        }
    }
}
