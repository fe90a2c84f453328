// Stands in for the display maker's native AI stereo engine (a native SDK behind a C# wrapper),
// which cannot be had. It converts nothing: a rendered frame is the captured picture, copied
// unchanged, and no licence is ever valid.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AiStereoKitWrapper
{
    /// <summary>
    /// The engine's entry points that the program calls.
    /// </summary>
    public static class YLStereoRenderCSharp
    {
        private const int StatusOk = 0;
        private const int StatusNotLoaded = -1;

        /// <summary>
        /// ID3D11DeviceContext::CopyResource's place in the context's vtable.
        /// </summary>
        private const int CopyResourceSlot = 47;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyResourceFn(IntPtr context, IntPtr destination, IntPtr source);

        private static volatile bool _loaded;

        /// <summary>
        /// Loads the engine (a model folder, or null for the default, and the device to run on).
        /// </summary>
        public static int LoadStereoEngineCSharp(string modelPath, string device)
        {
            _loaded = true;
            return StatusOk;
        }

        public static void UnloadStereoEngineCSharp()
        {
            _loaded = false;
        }

        /// <summary>
        /// Whether the attached 3D display holds a valid licence, with its serial written to
        /// serial. The stand-in cannot read one: it always refuses and leaves serial empty.
        /// </summary>
        public static bool IsValidLicenseCSharp(StringBuilder serial)
        {
            return false;
        }

        /// <summary>
        /// Renders one frame: inputTexture and outputTexture are ID3D11Texture2D pointers of the
        /// same size and format on the device of deviceContext (an ID3D11DeviceContext pointer).
        /// The mode (1 side-by-side, 2 AI conversion), intensity and zeroPlane choose the stereo
        /// picture; the stand-in copies the input unchanged. Returns 0 when the output was written.
        /// </summary>
        public static int RenderStereoFrameCSharp(IntPtr deviceContext, IntPtr inputTexture, IntPtr outputTexture, int interWaveType, float intensity, float zeroPlane)
        {
            if (!_loaded)
            {
                return StatusNotLoaded;
            }
            var vtable = Marshal.ReadIntPtr(deviceContext);
            var copyResource = Marshal.GetDelegateForFunctionPointer<CopyResourceFn>(Marshal.ReadIntPtr(vtable, CopyResourceSlot * IntPtr.Size));
            copyResource(deviceContext, outputTexture, inputTexture);
            return StatusOk;
        }
    }
}
