/*
 * Merges the Ivy XML reports of one folder into a single dependency tree. ResolveReportFileNewTree
 * reads the reports in path order, and AddReport folds each one into a shared map keyed by
 * organisation, name and revision. The dependencies are created and added only after every report
 * has been read. Only then are they linked to their parents, so a parent that is first met in a
 * later report is still found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy.Parser
{
    /// <summary>
    /// Reads every report file (one per configuration) of the folder. A module revision is direct
    /// when the project itself calls it, and a child of each other module that calls it; it is a
    /// development dependency when it stands only in the "test" configuration. An evicted revision
    /// is not a dependency: its callers are linked to the revision that evicted it.
    /// </summary>
    public sealed class IvyReportFileParser : IIvyReportFileParser
    {
        /// <summary>
        /// Compared without case against the configuration name in each report's info.
        /// </summary>
        private const string DevelopmentConfigurationName = "test";

        /// <summary>
        /// Static, so the serializer for IvyReportFile is built once and reused for every report.
        /// </summary>
        private static readonly XmlSerializer ReportSerializer = new(typeof(IvyReportFile));

        private readonly IExtendedLogger _logger;

        public IvyReportFileParser(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public void ResolveReportFileNewTree(IDependencyResolutionService dependencyResolutionService, string reportFilesDir)
        {
            var modules = new Dictionary<string, ReportedModule>();
            // Sorting gives a fixed reading order, whatever order the file system lists the files
            // in; only *.xml files directly in the folder are read, not those in its subfolders.
            foreach (var reportFilePath in Directory.GetFiles(reportFilesDir, "*.xml").OrderBy(path => path))
            {
                _logger.Debug($"Parsing Ivy report file {reportFilePath}");
                using var reader = File.OpenRead(reportFilePath);
                var report = (IvyReportFile)ReportSerializer.Deserialize(reader);
                AddReport(report, modules);
            }

            // Each merged module gets one dependency with a fresh id, so a revision found in
            // several reports becomes a single node.
            var dependencies = modules.ToDictionary(module => module.Key,
                module => ResolvedDependencyCreatorV2.CreateIvy(Guid.NewGuid(), module.Value.Organisation,
                    module.Value.Name, module.Value.Revision, module.Value.IsDirect, module.Value.IsDevelopment));

            foreach (var dependency in dependencies.Values)
            {
                dependencyResolutionService.AddDependency(dependency);
            }

            // Links are made after every dependency exists; a parent key that matches no reported
            // module is skipped.
            foreach (var (key, module) in modules)
            {
                foreach (var parentKey in module.Parents)
                {
                    if (dependencies.TryGetValue(parentKey, out var parent))
                    {
                        dependencyResolutionService.AddChildDependency(parent, dependencies[key]);
                    }
                }
            }
        }

        private static void AddReport(IvyReportFile report, IDictionary<string, ReportedModule> modules)
        {
            var isDevelopmentConfiguration =
                DevelopmentConfigurationName.Equals(report.Info?.Conf, StringComparison.OrdinalIgnoreCase);

            foreach (var module in report.Dependencies?.Modules ?? Array.Empty<ModuleIvyReport>())
            {
                foreach (var revision in module.Revisions ?? Array.Empty<RevisionIvyReport>())
                {
                    // An evicted revision is counted under the revision that evicted it. For
                    // example, org#lib;1.0 evicted by 1.2 adds its callers to org#lib;1.2. Only
                    // the first evictor is used, and with none the revision is dropped.
                    var revisionName = revision.Evicted == null
                        ? revision.Name
                        : revision.EvictedBy?.FirstOrDefault()?.Revision;
                    if (revisionName == null)
                    {
                        continue;
                    }

                    var key = Key(module.Organisation, module.Name, revisionName);
                    if (!modules.TryGetValue(key, out var reportedModule))
                    {
                        reportedModule = new ReportedModule(module.Organisation, module.Name, revisionName);
                        modules.Add(key, reportedModule);
                    }

                    // IsDevelopment starts true and is ANDed with each report's flag, so it stays
                    // true only when every report holding the revision is the test one. A report
                    // for test followed by one for compile gives true AND false, which is false.
                    reportedModule.IsDevelopment &= isDevelopmentConfiguration;
                    foreach (var caller in revision.Callers ?? Array.Empty<CallerIvyReport>())
                    {
                        // A caller equal to the report's own module marks the revision direct, and
                        // the caller's revision is not compared. Any other caller becomes a parent
                        // key built from its organisation, name and CallerRevision. Parents is a
                        // set, so a caller seen in several reports is linked once.
                        if (caller.Organisation == report.Info?.Organisation && caller.Name == report.Info?.Module)
                        {
                            reportedModule.IsDirect = true;
                        }
                        else
                        {
                            reportedModule.Parents.Add(Key(caller.Organisation, caller.Name, caller.CallerRevision));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Key("org", "lib", "1.2") gives "org#lib;1.2"; module keys and caller keys use this one
        /// form, so they can match.
        /// </summary>
        private static string Key(string organisation, string name, string revision) =>
            $"{organisation}#{name};{revision}";

        private sealed class ReportedModule
        {
            public ReportedModule(string organisation, string name, string revision)
            {
                Organisation = organisation;
                Name = name;
                Revision = revision;
            }

            public string Organisation { get; }

            public string Name { get; }

            public string Revision { get; }

            public bool IsDirect { get; set; }

            /// <summary>
            /// Stays true until a report outside the test configuration contains the revision.
            /// </summary>
            public bool IsDevelopment { get; set; } = true;

            public HashSet<string> Parents { get; } = new();
        }
    }
}
