using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration
{
    /// <summary>
    /// Keeps the context per async flow, like the other context providers; a flow that set none
    /// gets a new, empty context.
    /// </summary>
    public sealed class DeltaScanContextProvider : IDeltaScanContextProvider
    {
        private readonly AsyncLocal<DeltaScanContext> _deltaScanContext = new();

        public DeltaScanContext GetDeltaScanContext() => _deltaScanContext.Value ?? new DeltaScanContext();

        public void SetDeltaScanContext(DeltaScanContext deltaScanContext) => _deltaScanContext.Value = deltaScanContext;
    }
}
