namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// This exception occurs when we are trying to call local commands that are site specific and
    /// depends on the build system setup.
    /// For example, in order to call local npm command, as oppose to package-lock npm command, an npm node
    /// modules directory must exist.
    /// </summary>
    public sealed class PrerequisiteException : PackageManagerException
    {
        /// <summary>
        /// Stored in an init-only override so one constructor can replace it.
        /// </summary>
        public override DependencyResolverStatus Status { get; } = DependencyResolverStatus.PrerequisiteFailed;

        public PrerequisiteException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
            : base(message, resolvingModuleType, command, error, output)
        {
        }

        public PrerequisiteException(string message, ResolvingModuleType moduleType) : base(message)
        {
            ResolvingModuleType = moduleType;
        }

        /// <summary>
        /// Lets a caller report a status other than PrerequisiteFailed, for example a *NotAvailable
        /// value.
        /// </summary>
        public PrerequisiteException(string message, ResolvingModuleType moduleType, DependencyResolverStatus statusOverride) : base(message)
        {
            ResolvingModuleType = moduleType;
            Status = statusOverride;
        }
    }
}
