namespace Peldera.Distributed.Queue;

/// <summary>
/// What a consumer knows of the delivery it handles.
/// </summary>
public interface IConsumptionContext
{
    bool IsGlobal { get; }

    /// <summary>
    /// 1 on the first delivery.
    /// </summary>
    int Attempt { get; }

    Exception PreviousError { get; }
}
