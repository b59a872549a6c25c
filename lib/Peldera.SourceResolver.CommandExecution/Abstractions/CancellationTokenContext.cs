namespace Peldera.SourceResolver.CommandExecution.Abstractions;

/// <summary>
/// The token that ends the work of one scan.
/// </summary>
public sealed class CancellationTokenContext
{
    public CancellationTokenContext(CancellationToken scanCombinedCancellationToken)
    {
        ScanCombinedCancellationToken = scanCombinedCancellationToken;
    }

    public CancellationToken ScanCombinedCancellationToken { get; }
}
