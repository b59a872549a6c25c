/*
 * Serves, under the api route, the request context that the injected accessor holds for the
 * current request, both at context and at legacy-context. The failure endpoint throws
 * InvalidOperationException on every call, so it never returns a result.
 */
using Microsoft.AspNetCore.Mvc;
using Peldera.MicroserviceCommunication;
using Peldera.MicroserviceCommunication.Mvc.Deprecation;

namespace Microservice;

[ApiController]
[Route("api")]
public class ContextController : ControllerBase
{
    private readonly IRequestContextAccessor _requestContextAccessor;

    public ContextController(IRequestContextAccessor requestContextAccessor)
    {
        _requestContextAccessor = requestContextAccessor;
    }

    /// <summary>
    /// The request context as the middlewares read it from the headers and the token.
    /// </summary>
    [HttpGet("context")]
    public RequestContext GetContext() => _requestContextAccessor.RequestContext;

    /// <summary>
    /// Returns the same context as GetContext; only the Deprecated attribute sets it apart.
    /// </summary>
    [HttpGet("legacy-context")]
    [Deprecated]
    public RequestContext GetLegacyContext() => _requestContextAccessor.RequestContext;

    [HttpGet("failure")]
    public IActionResult Fail() => throw new InvalidOperationException("The example service failed on purpose");
}
