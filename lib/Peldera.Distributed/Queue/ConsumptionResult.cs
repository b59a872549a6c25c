namespace Peldera.Distributed.Queue;

public enum ConsumptionResult
{
    /// <summary>
    /// The message stays queued for a later delivery; the default.
    /// </summary>
    Postponed,
    Succeeded,
    Failed
}
