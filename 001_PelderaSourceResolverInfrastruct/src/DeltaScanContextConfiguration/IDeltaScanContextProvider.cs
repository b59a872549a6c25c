namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration
{
    /// <summary>
    /// Holds the delta-scan context of the current scan.
    /// </summary>
    public interface IDeltaScanContextProvider
    {
        DeltaScanContext GetDeltaScanContext();

        void SetDeltaScanContext(DeltaScanContext deltaScanContext);
    }
}
