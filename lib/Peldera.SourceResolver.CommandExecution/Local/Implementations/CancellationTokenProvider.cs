using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Local.Implementations;

/// <summary>
/// The scan's token ends the scan's commands once its timeout (ScanTimeoutInSeconds, counted
/// from when the token is asked for) has passed; with no timeout it never fires.
/// </summary>
public sealed class CancellationTokenProvider : ICancellationTokenProvider
{
    private readonly IScanArgumentsProvider _scanArgumentsProvider;

    public CancellationTokenProvider(IScanArgumentsProvider scanArgumentsProvider)
    {
        _scanArgumentsProvider = scanArgumentsProvider;
    }

    public CancellationTokenContext GetScanCancellationToken()
    {
        var timeout = _scanArgumentsProvider.GetScanArguments()?.ScanTimeoutInSeconds ?? 0;
        return new CancellationTokenContext(timeout > 0
            ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)).Token
            : CancellationToken.None);
    }
}
