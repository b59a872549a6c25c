/*
 * Contract for storing and retrieving the scan arguments of the current scan.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public interface IScanArgumentsProvider
    {
        void SetScanArguments(IScanArguments scanArguments);

        IScanArguments GetScanArguments();
    }
}
