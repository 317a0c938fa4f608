// Stand-in for Unity's UnityEngine.SystemInfo: the graphics device type the process renders
// with. The stand-in reports the usual device of the host OS (Direct3D11 on Windows, Metal on
// macOS, Vulkan elsewhere), never Null, so rendering code runs.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => HostDevice();

        static GraphicsDeviceType HostDevice()
        {
            if (OperatingSystem.IsWindows()) { return GraphicsDeviceType.Direct3D11; }
            if (OperatingSystem.IsMacOS()) { return GraphicsDeviceType.Metal; }
            return GraphicsDeviceType.Vulkan;
        }
    }
}
