namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// Status of a SAST proxy scan, wrapped by SastStatusResponseDto. Nothing in this library reads its
    /// members, so it holds none.
    /// </summary>
    public sealed class SastStatusResponse
    {
    }
}
