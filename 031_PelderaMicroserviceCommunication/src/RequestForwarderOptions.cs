/*
 * Configures RequestForwarderMiddleware: the target base Url, and a predicate that by default
 * forwards nothing.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class RequestForwarderOptions
{
    public string Url { get; set; } = default!;

    public Func<HttpRequest, bool> ShouldForwardRequest { get; set; } = _ => false;
}
