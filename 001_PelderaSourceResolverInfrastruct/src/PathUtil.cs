using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Puts a path into a command line as one argument: in double quotes, with the characters that
    /// stay special inside them escaped for bash (on Windows the quotes alone).
    /// </summary>
    public static class PathUtil
    {
        public static string SanitizeFilePath(string filePath) =>
            SanitizeFilePath(Infrastructure.Utils.OperatingSystem.IsWindows(), filePath);

        public static string SanitizeFilePath(IOperatingSystemProvider operatingSystemProvider, string filePath) =>
            SanitizeFilePath(operatingSystemProvider.IsWindows(), filePath);

        private static string SanitizeFilePath(bool isWindows, string filePath)
        {
            if (isWindows)
            {
                return $"\"{filePath}\"";
            }

            var escaped = filePath.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
            return $"\"{escaped}\"";
        }
    }
}
