/*
 * Attaches DeprecatedEndpointFilter to the marked controller or action, building the filter with
 * constructor arguments from dependency injection.
 */
using Microsoft.AspNetCore.Mvc;

namespace Peldera.MicroserviceCommunication.Mvc.Deprecation;

public class DeprecatedAttribute : TypeFilterAttribute
{
    public DeprecatedAttribute() : base(typeof(DeprecatedEndpointFilter))
    {
    }
}
