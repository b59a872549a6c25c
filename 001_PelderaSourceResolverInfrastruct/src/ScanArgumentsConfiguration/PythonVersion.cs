namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    /// <summary>
    /// Python major version for resolving a Python project.
    /// </summary>
    public enum PythonVersion
    {
        V2,
        V3
    }
}
