namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// A package manager's command failed while the dependencies were being resolved.
    /// </summary>
    public sealed class DependencyResolutionException : PackageManagerException
    {
        public DependencyResolutionException(string message) : base(message)
        {
        }
    }
}
