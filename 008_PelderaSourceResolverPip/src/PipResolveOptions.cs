/*
 * Per-file options for the pip resolver, carrying the Python versions to try in order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Pip
{
    public sealed class PipResolveOptions : ResolveOptions
    {
        public static readonly PythonVersion DefaultPythonVersion = PythonVersion.Version3;
        public static readonly PythonVersion FallbackPythonVersion = PythonVersion.Version2;

        /// <summary>
        /// Python 3 comes first, then Python 2; GetPipConfigs walks this order and stops at the
        /// first installed pip. The read-only wrapper keeps this shared default from being changed
        /// through a cast to a list.
        /// </summary>
        public static readonly IEnumerable<PythonVersion> DefaultVersionsByPriority = new ReadOnlyCollection<PythonVersion>(
            new[] { DefaultPythonVersion, FallbackPythonVersion });

        /// <summary>
        /// The analyzer replaces this with a single configured version when the scan arguments map
        /// the file's directory, and then no fallback is tried.
        /// </summary>
        public IEnumerable<PythonVersion> VersionsByPriority { get; set; } = DefaultVersionsByPriority;

        public PipResolveOptions() : base(DependencyType.PackageManager, nameof(PipDependencyResolver))
        {
        }
    }
}
