/*
 * Reports the platform the current process runs on through RuntimeInformation; DisposableFolder
 * falls back to IsWindows when it is given no operating system provider.
 */
using System.Runtime.InteropServices;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class OperatingSystem
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsMacOs()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
    }
}
