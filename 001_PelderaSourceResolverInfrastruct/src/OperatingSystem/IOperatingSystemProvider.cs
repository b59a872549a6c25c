namespace Peldera.SourceResolver.Infrastructure.OperatingSystem
{
    /// <summary>
    /// The platform checks behind an interface, so callers can substitute them.
    /// </summary>
    public interface IOperatingSystemProvider
    {
        bool IsWindows();

        bool IsMacOs();

        bool IsLinux();
    }
}
