namespace Peldera.SourceResolver.Carthage.Cache
{
    /// <summary>
    /// The Carthage cache settings that the SourceResolver registrar loads from environment
    /// variables. No setting is read by the resolver: its GitHub lookups are cached in memory for
    /// the life of the package service.
    /// </summary>
    public interface ICarthageCacheConfiguration
    {
    }
}
