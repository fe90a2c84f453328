using System;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;

namespace DepthTransformer.Composition.WindowsRuntimeHelpers
{
    /// <summary>
    /// Passes Direct3D 11 objects between SharpDX and the Windows Runtime.
    /// </summary>
    public static class Direct3D11Helper
    {
        private static readonly Guid ID3D11Texture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface([In] ref Guid iid);
        }

        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        /// <summary>
        /// The Windows Runtime device over a SharpDX device, as the capture frame pool takes it.
        /// </summary>
        public static IDirect3DDevice CreateDirect3DDeviceFromSharpDXDevice(SharpDX.Direct3D11.Device d3dDevice)
        {
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr devicePointer));
                var device = Marshal.GetObjectForIUnknown(devicePointer) as IDirect3DDevice;
                Marshal.Release(devicePointer);
                return device;
            }
        }

        /// <summary>
        /// The texture behind a Windows Runtime surface, such as a capture frame's; the caller
        /// disposes it.
        /// </summary>
        public static SharpDX.Direct3D11.Texture2D CreateSharpDXTexture2D(IDirect3DSurface surface)
        {
            var access = (IDirect3DDxgiInterfaceAccess)surface;
            var guid = ID3D11Texture2D;
            return new SharpDX.Direct3D11.Texture2D(access.GetInterface(ref guid));
        }
    }
}
