/*
 * Declares the lookup that returns the user context for a tenant, built from its scan arguments
 * and operating system.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver;

public interface IUserContextsManager
{
    IUserContext GetUserContext(string tenantId, IScanArguments scanArguments, IOperatingSystemProvider operatingSystemProvider);
}
