/*
 * Defines a factory that builds a RequestContext with no arguments.
 */
namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IHttpRequestContextCreator
{
    global::Peldera.MicroserviceCommunication.RequestContext Create();
}
