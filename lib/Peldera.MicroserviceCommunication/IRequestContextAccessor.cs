/*
 * Holds the current request's context, which callers can read or replace.
 */
namespace Peldera.MicroserviceCommunication;

public interface IRequestContextAccessor
{
    RequestContext RequestContext { get; set; }
}
