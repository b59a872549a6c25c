/*
 * Builds a new dictionary of tenant-related dimensions from the current request context on each
 * call. Any null field becomes "missing". The ?? operator replaces only null, so an empty string
 * is passed through unchanged.
 */
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class CurrentTenantDimensionsProvider : ICurrentTenantDimensionsProvider
{
    private IRequestContextAccessor contextAccessor;
    /// <summary>
    /// This placeholder is used only for null values, not for empty strings.
    /// </summary>
    private const string DefaultValue = "missing";

    public CurrentTenantDimensionsProvider(IRequestContextAccessor contextAccessor)
    {
        this.contextAccessor = contextAccessor;
    }

    public IDictionary<string, string> GetDimensions()
    {
        return new Dictionary<string, string>
        {
            {"TenantId", contextAccessor.RequestContext.TenantId ?? DefaultValue},
            {"UserId", contextAccessor.RequestContext.UserId ?? DefaultValue},
            {"RequestOrigin", contextAccessor.RequestContext.RequestOrigin ?? DefaultValue},
            {"AccountType", contextAccessor.RequestContext.AccountType ?? DefaultValue },
            {"Platform", contextAccessor.RequestContext.Platform ?? DefaultValue},
            {"AstDomain", contextAccessor.RequestContext.AstDomain ?? DefaultValue }
        };
    }
}
