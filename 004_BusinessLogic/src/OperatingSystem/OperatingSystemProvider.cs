/*
 * Reports the host OS through RuntimeInformation.IsOSPlatform, one independent check per platform,
 * so on any other platform all three return false.
 */
using System.Runtime.InteropServices;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace BusinessLogic.OperatingSystem;

public sealed class OperatingSystemProvider : IOperatingSystemProvider
{
    public bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }

    public bool IsMacOs()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }

    public bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
