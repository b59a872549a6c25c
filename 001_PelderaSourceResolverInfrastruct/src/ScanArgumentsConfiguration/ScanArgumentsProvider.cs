/*
 * Keeps the current scan's arguments in an AsyncLocal, so one shared provider returns, in each
 * asynchronous flow, only the value set in that flow or in its callers; flows that never set it
 * get null.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public sealed class ScanArgumentsProvider : IScanArgumentsProvider
    {
        private readonly AsyncLocal<IScanArguments> _scanArguments;

        public ScanArgumentsProvider()
        {
            _scanArguments = new AsyncLocal<IScanArguments>();
        }

        public void SetScanArguments(IScanArguments scanArguments)
        {
            _scanArguments.Value = scanArguments;
        }

        public IScanArguments GetScanArguments()
        {
            return _scanArguments.Value;
        }
    }
}
