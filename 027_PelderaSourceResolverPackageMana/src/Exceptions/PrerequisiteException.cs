/*
 * Package-manager failure whose Status is PrerequisiteFailed by default. One constructor lets the
 * caller choose another status, such as a tool's NotAvailable value.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class PrerequisiteException : PackageManagerException
    {
        public override DependencyResolverStatus Status { get; } = DependencyResolverStatus.PrerequisiteFailed;

        public PrerequisiteException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message, resolvingModuleType, command, error, output)
        {
        }

        public PrerequisiteException(string message, ResolvingModuleType moduleType) : base(message)
        {
            ResolvingModuleType = moduleType;
        }

        /// <summary>
        /// Assigning the get-only override here replaces its initializer value, so Status reports
        /// statusOverride instead of PrerequisiteFailed.
        /// </summary>
        public PrerequisiteException(string message, ResolvingModuleType moduleType, DependencyResolverStatus statusOverride) : base(message)
        {
            ResolvingModuleType = moduleType;
            Status = statusOverride;
        }
    }
}
