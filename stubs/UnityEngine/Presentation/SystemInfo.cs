// Stand-in for Unity's UnityEngine.SystemInfo: the graphics device type the process renders
// with. The stand-in reports the usual device of the host OS (Direct3D11 on Windows, Metal on
// macOS, Vulkan elsewhere), never Null, so rendering code runs; the stand-in-only
// SetGraphicsDeviceType lets a test play a headless (-nographics) run.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static GraphicsDeviceType? _device;

        public static GraphicsDeviceType graphicsDeviceType => _device ?? HostDevice();

        /// <summary>Stand-in only: pretend to run on another device (Null = no graphics); null goes back to the host's.</summary>
        public static void SetGraphicsDeviceType(GraphicsDeviceType? device) { _device = device; }

        static GraphicsDeviceType HostDevice()
        {
            if (OperatingSystem.IsWindows()) { return GraphicsDeviceType.Direct3D11; }
            if (OperatingSystem.IsMacOS()) { return GraphicsDeviceType.Metal; }
            return GraphicsDeviceType.Vulkan;
        }
    }
}
