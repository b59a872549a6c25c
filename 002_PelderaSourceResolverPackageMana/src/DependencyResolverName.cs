namespace Peldera.SourceResolver.PackageManagersDomain
{
    /// <summary>
    /// The names under which resolvers are registered and named in resolve options.
    /// </summary>
    public static class DependencyResolverName
    {
        public const string BowerDependencyResolver = nameof(BowerDependencyResolver);
    }
}
