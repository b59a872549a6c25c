/*
 * Picks one of the registered template managers according to whether the secure-sandbox feature
 * flag is on.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;

namespace Peldera.SourceResolver.SandboxManagement;

public sealed class TemplateManagerFactory(
    IFeatureFlagsProvider featureFlagsProvider,
    IReadOnlyCollection<ITemplateManager> templateManagers,
    IExtendedLogger logger)
{
    /// <summary>
    /// The flags are read once at construction, so changing a flag later does not change which
    /// manager is selected.
    /// </summary>
    private readonly IFeatureFlags _featureFlags = featureFlagsProvider.GetFeatureFlags();
    
    public ITemplateManager CreateTemplateManager()
    {
        var selected = templateManagers.FirstOrDefault(x => x.SecureSandbox == _featureFlags.ScaSecureSandbox);
        if (selected is not null)
        {
            return selected;
        }
        
        logger.Warning("Could not find desired template manager!");
        // Falls back to the first registered manager. With an empty collection this returns null
        // despite the null-forgiving operator.
        return templateManagers.FirstOrDefault()!;
    }
}
