/*
 * Internal wrapper that exposes a single Status property of type SastStatusResponse.
 */
namespace Peldera.SastCorrelationInfra.Model
{
    internal sealed class SastStatusResponseDto
    {
        public SastStatusResponse Status { get; set; }
    }
}
