/*
 * Supplies the cancellation token that limits each command a scan runs.
 */
namespace Peldera.SourceResolver.CommandExecution.Abstractions;

public interface ICancellationTokenProvider
{
    CancellationTokenContext GetScanCancellationToken();
}
