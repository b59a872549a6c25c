/*
 * Builds per-request metric dimensions from the request context, returning a new dictionary with
 * the same six keys on each call.
 */
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.Mvc;

public class CurrentTenantDimensionsProvider : ICurrentTenantDimensionsProvider
{
    /// <summary>
    /// A null field becomes "missing", so every key has a non-null value. An empty string passes
    /// through unchanged.
    /// </summary>
    private const string DefaultValue = "missing";

    private readonly IRequestContextAccessor _contextAccessor;

    public CurrentTenantDimensionsProvider(IRequestContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    public IDictionary<string, string> GetDimensions()
    {
        return new Dictionary<string, string>
        {
            { "TenantId", _contextAccessor.RequestContext.TenantId ?? DefaultValue },
            { "UserId", _contextAccessor.RequestContext.UserId ?? DefaultValue },
            { "RequestOrigin", _contextAccessor.RequestContext.RequestOrigin ?? DefaultValue },
            { "AccountType", _contextAccessor.RequestContext.AccountType ?? DefaultValue },
            { "Platform", _contextAccessor.RequestContext.Platform ?? DefaultValue },
            { "AstDomain", _contextAccessor.RequestContext.AstDomain ?? DefaultValue },
        };
    }
}
