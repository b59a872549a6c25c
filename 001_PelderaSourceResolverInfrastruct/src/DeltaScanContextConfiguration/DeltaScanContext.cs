/*
 * Carries one scan's delta-scan info for the context provider, starting from an empty instance.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;

namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration
{
    public sealed class DeltaScanContext
    {
        public DeltaScanInfo DeltaScanInfo { get; set; } = new DeltaScanInfo();
    }
}
