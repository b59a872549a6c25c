/*
 * Turns dependency resolution results, and optionally hash-matched binary files, into a CycloneDX
 * 1.6 SBOM: a metadata block, a flat component list and a dependency graph rooted at the project
 * name. GenerateSbom first resolves binary components through the hashes client, then builds one
 * MavenModuleGraph that both the component pass and the dependency pass consult, so Maven module
 * results are treated the same way in both. Libraries inside Maven modules get bom-refs scoped
 * with "#<manifest path>", which keeps the same package under different modules distinct, while
 * module applications and other package managers use plain purls. The SbomBinariesOnly and
 * SbomPackagesOnly scan arguments switch off the manifest part and the binary part respectively.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependenciesResolution.SbomGeneration.HashesClient;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DependenciesResolution.SbomGeneration
{
    public class SbomGenerator(
        IExtendedLogger logger,
        IScanArgumentsProvider scanArgumentsProvider,
        IHashesPublicClient hashesPublicClient) : ISbomGenerator
    {
        private readonly IExtendedLogger _logger = logger;
        /// <summary>
        /// Scan arguments are fetched once at construction and reused by every method below.
        /// </summary>
        private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();
        private readonly IHashesPublicClient _hashesPublicClient = hashesPublicClient;

        /// <summary>
        /// Binary resolution runs before anything else, so a failed hash lookup throws before any
        /// SBOM content is built. The serial number is a fresh random UUID on each call, so two
        /// runs over the same input differ in SerialNumber and timestamp.
        /// </summary>
        public async Task<SbomResult> GenerateSbom(
            IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults,
            IReadOnlyCollection<FileMetadata> binaryFiles,
            Guid scanId)
        {
            var binaryComponents = await ResolveBinaryComponents(binaryFiles, scanId);
            // The one graph instance is passed to both component and dependency generation, so
            // their module scoping decisions agree.
            var mavenModuleGraph = MavenModuleGraph.Build(dependencyResolutionResults, _scanArguments.SbomBinariesOnly);

            return new SbomResult
            {
                BomFormat = "CycloneDX",
                SpecVersion = "1.6",
                SerialNumber = $"urn:uuid:{Guid.NewGuid()}",
                Version = 1,
                Metadata = GenerateSbomMetadata(),
                Components = GenerateSbomComponents(dependencyResolutionResults, binaryComponents, mavenModuleGraph),
                Dependencies = GenerateSbomDependencies(dependencyResolutionResults, binaryComponents, mavenModuleGraph)
            };
        }

        /// <summary>
        /// Returns an empty list without calling the hashes service when SbomPackagesOnly is set or
        /// there are no binary files. A null from GenerateBinarySbomComponents means the service
        /// call threw, and that null is turned into SbomFingerprintResolutionException here. A null
        /// response from the service instead arrives as an empty list and does not throw.
        /// </summary>
        private async Task<List<SbomComponent>> ResolveBinaryComponents(
            IReadOnlyCollection<FileMetadata> binaryFiles,
            Guid scanId)
        {
            var binaryComponents = new List<SbomComponent>();
            if (!_scanArguments.SbomPackagesOnly && binaryFiles.Count > 0)
            {
                binaryComponents = await GenerateBinarySbomComponents(binaryFiles, scanId);
            }

            if (binaryComponents == null)
            {
                throw new SbomFingerprintResolutionException("Could not generate Sbom due to failure in resolving binary fingerprints.");
            }

            return binaryComponents;
        }

        private SbomMetadata GenerateSbomMetadata()
        {
            // UTC time to whole seconds with a literal Z suffix, in ISO-8601 layout.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var tools = new SbomTools
            {
                Components =
                [
                    new SbomToolsComponent
                    {
                        Name = "SCA Resolver",
                        Version = _scanArguments.ScaResolverVersion,
                        Type = "application"
                    }
                ]
            };
            // The root component's bom-ref is the project name, the same string
            // BuildRootSbomDependency uses as the ref of the first dependency entry, which ties
            // the graph to this component.
            var rootComponent = new SbomMetadataComponent
            {
                Name = _scanArguments.ProjectName,
                BomRef = _scanArguments.ProjectName,
                Type = "application"
            };
            return new SbomMetadata
            {
                Timestamp = timestamp,
                Tools = tools,
                Component = rootComponent
            };
        }

        /// <summary>
        /// Output order is fixed: Maven module applications, merged manifest libraries, binary-only
        /// libraries, then one file component per manifest. Manifest libraries are merged by
        /// bom-ref across manifests, so a package found in three package.json files becomes one
        /// component with three evidence paths. Binaries whose purl matches any manifest library
        /// are dropped.
        /// </summary>
        private List<SbomComponent> GenerateSbomComponents(
            IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults,
            IReadOnlyCollection<SbomComponent> binaryComponents,
            MavenModuleGraph mavenModuleGraph)
        {
            var manifestFileComponents = new List<SbomComponent>();
            var mergedManifestDependencies = new Dictionary<string, MergedManifestDependency>();
            var manifestApplications = new Dictionary<string, SbomComponent>();

            // Maven modules are handled first, with scoped refs. The graph is ignored entirely in
            // binaries-only mode.
            if (!mavenModuleGraph.IsEmpty && !_scanArguments.SbomBinariesOnly)
            {
                var mavenResolutionResults = dependencyResolutionResults
                    .Where(result => result.ResolvingModuleType == ResolvingModuleType.MAVEN
                                     && mavenModuleGraph.IsModule(result.PackageManagerFile)).ToList();
                AccumulateModuleApplicationComponents(mavenResolutionResults, mavenModuleGraph.ModulePaths, manifestApplications);
                AccumulateMavenModuleDependencies(mavenResolutionResults, manifestFileComponents, mergedManifestDependencies, manifestApplications, mavenModuleGraph);

                // Removing the module results keeps the generic loop below from adding them a
                // second time with unscoped refs. Non-module Maven results and other package
                // managers stay in the collection.
                dependencyResolutionResults = dependencyResolutionResults.Except(mavenResolutionResults).ToList();
            }

            if (!_scanArguments.SbomBinariesOnly)
            {
                foreach (var resolutionResult in dependencyResolutionResults)
                {
                    manifestFileComponents.Add(BuildManifestFileComponent(resolutionResult));

                    foreach (var resolvedDependency in resolutionResult.GetDependencies())
                    {
                        // Outside module scoping the key is the plain purl, so the same name and
                        // version coming from different manifests merges into one entry.
                        var bomRef = BuildPurl(
                            resolvedDependency.ResolvingModuleType.ToString(),
                            resolvedDependency.Id.Name,
                            resolvedDependency.Id.Version
                        );
                        MergeManifestDependency(mergedManifestDependencies, bomRef, resolvedDependency, resolutionResult.PackageManagerFile);
                    }
                }
            }
            var mergedSbomComponents = mergedManifestDependencies
                .Select(entry => BuildManifestSbomComponent(entry.Key, entry.Value))
                .ToList();

            // The comparison uses the component Purl, not the bom-ref, so a scoped Maven entry
            // such as pkg:maven/g:a@1#svc/pom.xml still suppresses a binary match for
            // pkg:maven/g:a@1.
            var mergedBinaryComponents = ConcatDuplicateBinaries(binaryComponents, mergedSbomComponents);

            return manifestApplications.Values.ToList()
                .Concat(mergedSbomComponents)
                .Concat(mergedBinaryComponents)
                .Concat(manifestFileComponents)
                .ToList();
        }

        /// <summary>
        /// For each module result, adds its manifest file component and merges each library from
        /// the module's subtree under a bom-ref scoped to that module's manifest path. Entries are
        /// keyed by the scoped ref, so the same library in two modules yields two components.
        /// </summary>
        private static void AccumulateMavenModuleDependencies(
            IEnumerable<DependencyResolutionResult> mavenResolutionResults,
            List<SbomComponent> manifestFileComponents,
            Dictionary<string, MergedManifestDependency> accumulator,
            Dictionary<string, SbomComponent> manifestApplications,
            MavenModuleGraph mavenModuleGraph)
        {
            foreach (var resolutionResult in mavenResolutionResults)
            {
                manifestFileComponents.Add(BuildManifestFileComponent(resolutionResult));

                var resolvedDependencies = mavenModuleGraph.SubtreeDependencies(resolutionResult);

                foreach (var resolvedDependency in resolvedDependencies)
                {
                    var bomRef = BuildScopedBomRef(
                        resolvedDependency.ResolvingModuleType.ToString(),
                        resolvedDependency.Id.Name,
                        resolvedDependency.Id.Version,
                        resolutionResult.PackageManagerFile
                    );

                    // Splitting at the first "#" recovers the plain purl. Libraries that are
                    // themselves modules of this build are skipped, because they already appear as
                    // application components.
                    var packageWithoutPath = bomRef.Split("#")[0];
                    if (!manifestApplications.ContainsKey(packageWithoutPath))
                    {
                        MergeManifestDependency(accumulator, bomRef, resolvedDependency, resolutionResult.PackageManagerFile);
                    }
                }
            }
        }


        /// <summary>
        /// Builds one "application" component per module path listed by the graph. Each is keyed by
        /// the purl of the module's declared groupId:artifactId and version and carries the
        /// manifest path as a property. ToDictionary throws ArgumentException if two results share
        /// a PackageManagerFile.
        /// </summary>
        private static void AccumulateModuleApplicationComponents(
            IEnumerable<DependencyResolutionResult> mavenResolutionResults,
            IReadOnlyCollection<string> mavenModules,
            Dictionary<string, SbomComponent> manifestApplications)
        {
            var resultByModulePath = mavenResolutionResults.ToDictionary(r => r.PackageManagerFile);

            foreach (var modulePath in mavenModules)
            {
                resultByModulePath.TryGetValue(modulePath, out var moduleResult);
                // A module path with no matching result, or whose result has no MavenModuleInfo,
                // produces no component.
                if (moduleResult?.MavenModuleInfo == null) continue;
                var moduleCoordinate = $"{moduleResult.MavenModuleInfo.GroupId}:{moduleResult.MavenModuleInfo.ArtifactId}";
                var purl = BuildPurl(
                    moduleResult.ResolvingModuleType.ToString(),
                    moduleCoordinate,
                    moduleResult.MavenModuleInfo.Version
                );

                var manifestPathProperty = BuildSbomProperty("belvelio:manifestPath", moduleResult.PackageManagerFile);

                var component = new SbomComponent
                {
                    BomRef = purl,
                    Type = "application",
                    Name = moduleCoordinate,
                    Version = moduleResult.MavenModuleInfo.Version,
                    Purl = purl,
                    Properties = [manifestPathProperty],
                    Evidence = null
                };

                // TryAdd keeps the first module when two modules declare the same coordinates and
                // version; the later one is dropped without notice.
                manifestApplications.TryAdd(purl, component);
            }
        }

        /// <summary>
        /// First filters out binaries already covered by a manifest purl, then collapses the
        /// remaining binaries that share a purl into the first one seen. Example: two matches for
        /// pkg:npm/x@1, from a.js and from b.js, become one component whose identity methods list
        /// a.js and then b.js.
        /// </summary>
        private IEnumerable<SbomComponent> ConcatDuplicateBinaries(
            IReadOnlyCollection<SbomComponent> binaryComponents,
            List<SbomComponent> manifestComponents)
        {
            var manifestPurls = manifestComponents.Select(c => c.Purl).ToHashSet();

            var mergedBinaries = new Dictionary<string, SbomComponent>();
            var duplicateBinaryComponents = binaryComponents.Where(b => !manifestPurls.Contains(b.Purl)).ToList();
            foreach (var component in duplicateBinaryComponents)
            {
                if (mergedBinaries.TryGetValue(component.Purl, out var existing))
                {
                    // The later duplicate contributes its first identity path as an extra
                    // hash-comparison method on the component kept in mergedBinaries, which is
                    // changed in place. This relies on the one-identity evidence shape built by
                    // BuildBinarySbomComponent.
                    var originalPath = component.Evidence!.Identity.First().Methods.First().Value;
                    existing.Evidence!.Identity.First().Methods.Add(new SbomMethod
                    {
                        Technique = "hash-comparison",
                        Confidence = 1,
                        Value = originalPath
                    });
                }
                else
                {
                    mergedBinaries.Add(component.Purl, component);
                }
            }
            return mergedBinaries.Values;
        }

        /// <summary>
        /// Each manifest becomes a "file" component with bom-ref "manifest:&lt;path&gt;", no
        /// version or purl, and one property recording its resolver status, so failed resolutions
        /// stay visible in the SBOM.
        /// </summary>
        private static SbomComponent BuildManifestFileComponent(DependencyResolutionResult resolutionResult)
        {
            var file = new SbomComponent
            {
                BomRef = $"manifest:{resolutionResult.PackageManagerFile}",
                Type = "file",
                Name = resolutionResult.PackageManagerFile,
                Version = null,
                Purl = null,
                Properties = [],
                Evidence = null
            };

            var resolverStatusProperty = BuildSbomProperty(
                "belvelio:dependencyResolverStatus",
                resolutionResult.DependencyResolverStatus.ToString()
            );
            file.Properties.Add(resolverStatusProperty);

            return file;
        }

        /// <summary>
        /// Flags combine with AND: a package stays marked development, plugin or test only if every
        /// occurrence says so. Example: dev in web/package.json but runtime in api/package.json
        /// merges to IsDevelopmentDependency false. Each occurrence also adds its manifest path to
        /// RelativeFilePaths.
        /// </summary>
        private static void MergeManifestDependency(
            Dictionary<string, MergedManifestDependency> accumulator,
            string purl,
            ResolvedDependency resolvedDependency,
            string packageManagerFile)
        {
            if (accumulator.TryGetValue(purl, out var existing))
            {
                existing.IsDevelopmentDependency &= resolvedDependency.IsDevelopment;
                existing.IsPluginDependency &= resolvedDependency.IsPluginDependency;
                existing.IsTestDependency &= resolvedDependency.IsTestDependency;
                existing.RelativeFilePaths.Add(packageManagerFile);
                return;
            }

            accumulator.Add(purl, new MergedManifestDependency
            {
                Name = resolvedDependency.Id.Name,
                Version = resolvedDependency.Id.Version,
                ResolvingModuleType = resolvedDependency.ResolvingModuleType.ToString(),
                IsDevelopmentDependency = resolvedDependency.IsDevelopment,
                IsPluginDependency = resolvedDependency.IsPluginDependency,
                IsTestDependency = resolvedDependency.IsTestDependency,
                RelativeFilePaths = [packageManagerFile]
            });
        }

        /// <summary>
        /// The bom-ref may be module-scoped, while Purl is always rebuilt unscoped from name and
        /// version, so several scoped components can share one Purl. Evidence lists one
        /// manifest-analysis method per manifest path.
        /// </summary>
        private SbomComponent BuildManifestSbomComponent(string bomRef, MergedManifestDependency dependency)
        {
            var component = new SbomComponent
            {
                BomRef = bomRef,
                Type = "library",
                Name = dependency.Name,
                Version = dependency.Version,
                Purl = BuildPurl(dependency.ResolvingModuleType, dependency.Name, dependency.Version),
                Properties = [],
                Evidence = BuildSbomEvidence("manifest-analysis", dependency.RelativeFilePaths)
            };

            // bool.ToString gives "True" or "False"; lowering yields the JSON-style "true" or
            // "false".
            component.Properties.Add(BuildSbomProperty("belvelio:isDevelopment", dependency.IsDevelopmentDependency.ToString().ToLower()));
            component.Properties.Add(BuildSbomProperty("belvelio:isPluginDependency", dependency.IsPluginDependency.ToString().ToLower()));
            component.Properties.Add(BuildSbomProperty("belvelio:isTestDependency", dependency.IsTestDependency.ToString().ToLower()));

            return component;
        }

        /// <summary>
        /// Returns null only when the hashes call or component building throws, after logging a
        /// warning; a null service result gives an empty list. Each binary's package matches are
        /// converted in turn, and matches with malformed ids are dropped.
        /// </summary>
        private async Task<List<SbomComponent>> GenerateBinarySbomComponents(IReadOnlyCollection<FileMetadata> binaryFiles, Guid scanId)
        {
            try
            {
                var hashResult = await _hashesPublicClient.GetPackagesInformationViaHashesApi(binaryFiles, scanId);
                var binaryComponents = new List<SbomComponent>();
                if (hashResult == null)
                {
                    return [];
                }

                foreach (var binary in hashResult)
                {
                    var components = binary.PackageMatches
                        .Select(BuildBinarySbomComponent)
                        .Where(component => component != null)
                        .ToList();

                    binaryComponents.AddRange(components!);
                }
                return binaryComponents;
            }
            catch (Exception)
            {
                _logger.Warning("Failed call to hash matching service.");
                return null;
            }
        }

        private SbomComponent BuildBinarySbomComponent(PackageFingerprintsMatchDto binary)
        {
            var parts = binary.PackageId.Split("#-#");
            if (parts.Length != 3)
            {
                _logger.Warning("Unexpected package id format from hash matching service: " + binary.PackageId + ". Expected format is 'type#-#name#-#version'.");
                return null;
            }
            var packageType = parts[0];
            var packageName = parts[1];
            var packageVersion = parts[2];
            var purl = BuildPurl(packageType, packageName, packageVersion);
            var relativePaths = binary.FilesMetadata.Select(fm => fm.RelativePath).ToHashSet();
            return new SbomComponent
            {
                BomRef = purl,
                Type = "library",
                Name = packageName,
                Version = packageVersion,
                Purl = purl,
                Properties = [],
                Evidence = BuildSbomEvidence("hash-comparison", relativePaths)
            };
        }

        /// <summary>
        /// Produces a single identity on the "purl" field, with one method per path at confidence
        /// 1, in the set's enumeration order.
        /// </summary>
        private static SbomEvidence BuildSbomEvidence(string technique, HashSet<string> relativePaths)
        {
            var identityMethods = relativePaths
                .Select(relativePath => new SbomMethod
                {
                    Technique = technique,
                    Confidence = 1,
                    Value = relativePath
                })
                .ToList();
            return new SbomEvidence
            {
                Identity =
                [
                    new SbomIdentity
                    {
                        Field = "purl",
                        Methods = identityMethods
                    }
                ]
            };
        }
        /// <summary>
        /// Builds the graph in this order: module entries, then per-result package entries, then
        /// binary-only entries, and finally the root is inserted at index 0. seenDepRefs keeps one
        /// entry per ref, and the first entry written wins. directDepRefs collects the refs the
        /// root points to.
        /// </summary>
        private List<SbomDependency> GenerateSbomDependencies(
            IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults,
            IReadOnlyCollection<SbomComponent> binaryComponents,
            MavenModuleGraph mavenModuleGraph)
        {
            var dependencies = new List<SbomDependency>();
            var seenDepRefs = new HashSet<string>();
            var directDepRefs = new HashSet<string>();

            var isMavenMode = !mavenModuleGraph.IsEmpty && !_scanArguments.SbomBinariesOnly;

            if (isMavenMode)
            {
                AddModulesDirectDependencies(mavenModuleGraph, dependencies);
            }

            // Unlike component generation, Maven module results are not removed here; each one is
            // instead flagged to use module-scoped refs.
            if (!_scanArguments.SbomBinariesOnly)
            foreach (var result in dependencyResolutionResults)
            {
                var useModuleScopedRefs = isMavenMode && mavenModuleGraph.IsModule(result.PackageManagerFile);
                AddResultDependencies(result, useModuleScopedRefs, seenDepRefs, dependencies, directDepRefs, mavenModuleGraph);
            }

            // Binary-only packages are attached straight to the root with no children. A purl
            // already seen from manifests, module-scoped or not, is not added again.
            foreach (var component in binaryComponents)
            {
                if (!seenDepRefs.Any(r => r.StartsWith(component.Purl + "#")) && seenDepRefs.Add(component.Purl))
                {
                    directDepRefs.Add(component.Purl);
                    dependencies.Add(new SbomDependency
                    {
                        Ref = component.Purl,
                        DependsOn = []
                    });
                }
            }

            // Root modules' purls are placed ahead of all other direct refs, so the root lists
            // top-level modules first. Outside Maven mode this list is empty.
            var mavenParentRefs = isMavenMode ? BuildMavenParentDependencies(mavenModuleGraph.Roots) : new List<string>();
            var rootDirectDepRefs = directDepRefs.ToList();
            rootDirectDepRefs.InsertRange(0, mavenParentRefs);
            var rootDependency = BuildRootSbomDependency(_scanArguments.ProjectName, rootDirectDepRefs);
            // The root entry goes first in Dependencies; its ref equals the metadata component's
            // bom-ref.
            dependencies.Insert(0, rootDependency);

            return dependencies;
        }

        private static List<string> BuildMavenParentDependencies(
            IReadOnlyCollection<DependencyResolutionResult> roots)
        {
            return roots.Select(BuildModulePurl).ToList();
        }

        /// <summary>
        /// Emits one entry per resolved dependency unless its ref was already emitted. Module
        /// results use subtree dependencies with scoped refs and skip dependencies that are modules
        /// of this build, because those have their own entries from AddModulesDirectDependencies.
        /// </summary>
        private static void AddResultDependencies(
            DependencyResolutionResult result,
            bool useModuleScopedRefs,
            HashSet<string> seenDeps,
            List<SbomDependency> dependencies,
            HashSet<string> directDeps,
            MavenModuleGraph mavenModuleGraph)
        {
            var resolvedDependencies = !useModuleScopedRefs
                ? result.GetDependencies()
                : mavenModuleGraph.SubtreeDependencies(result);
            foreach (var dep in resolvedDependencies)
            {
                if (useModuleScopedRefs && mavenModuleGraph.IsModuleGav(dep.Id))
                {
                    continue;
                }

                var sbomDependency = !useModuleScopedRefs
                    ? BuildSbomDependency(dep)
                    : BuildSbomDependency(dep, result.PackageManagerFile, mavenModuleGraph);
                if (seenDeps.Add(sbomDependency.Ref))
                {
                    dependencies.Add(sbomDependency);
                }

                // Only direct dependencies of non-module results attach to the root; direct
                // dependencies of modules hang off the module entries instead.
                if (dep.IsDirect)
                {
                    if (!useModuleScopedRefs)
                    {
                        directDeps.Add(sbomDependency.Ref);
                    }
                }
            }
        }

        /// <summary>
        /// For each pom with module info, emits an entry whose children are first its submodules,
        /// resolved through their paths, and then its direct dependencies. seenModules dedupes
        /// across both lists, so a submodule that is also a direct dependency appears once.
        /// </summary>
        private static void AddModulesDirectDependencies(MavenModuleGraph mavenModuleGraph, List<SbomDependency> dependencies)
        {
            foreach (var (modulePath, moduleResult) in mavenModuleGraph.PomsByPath)
            {
                if (moduleResult.MavenModuleInfo == null)
                    continue;

                var moduleRef = BuildModulePurl(moduleResult);

                var moduleDependsOn = new List<string>();
                var seenModules = new HashSet<string>();
                foreach (var childPath in moduleResult.MavenModuleInfo.Modules)
                {
                    if (mavenModuleGraph.PomsByPath.TryGetValue(childPath, out var childResult)
                        && childResult.MavenModuleInfo != null)
                    {
                        var childRef = BuildModulePurl(childResult);
                        if (seenModules.Add(childRef))
                        {
                            moduleDependsOn.Add(childRef);
                        }
                    }
                }

                var directMavenDeps = mavenModuleGraph.SubtreeDependencies(moduleResult)
                    .Where(dep => dep.IsDirect);

                foreach (var dep in directMavenDeps)
                {
                    // A dependency on another module uses the plain purl, so it points at that
                    // module's own entry. Any other library gets a ref scoped to this module's
                    // path, matching the scoped refs built in AddResultDependencies.
                    var depRef = mavenModuleGraph.IsModuleGav(dep.Id) ? BuildPurl(dep.ResolvingModuleType.ToString(), dep.Id.Name, dep.Id.Version) : BuildScopedBomRef(dep.ResolvingModuleType.ToString(), dep.Id.Name, dep.Id.Version, modulePath);

                    if (seenModules.Add(depRef))
                    {
                        moduleDependsOn.Add(depRef);
                    }
                }

                dependencies.Add(new SbomDependency
                {
                    Ref = moduleRef,
                    DependsOn = moduleDependsOn
                });
            }
        }

        /// <summary>
        /// Without a relativePath, the ref and all child refs are plain purls. With one, the ref is
        /// scoped and so is each child that is not a module of the build; module children keep
        /// plain purls so they link to module entries. Example with path svc/pom.xml: child g:b@2
        /// becomes pkg:maven/g:b@2#svc/pom.xml. Children reuse the parent's ResolvingModuleType.
        /// </summary>
        private static SbomDependency BuildSbomDependency(
            ResolvedDependency dependency,
            string? relativePath = null,
            MavenModuleGraph? mavenModuleGraph = null)
        {
            var dependencyBomRef = relativePath == null
                ? BuildPurl(dependency.ResolvingModuleType.ToString(), dependency.Id.Name, dependency.Id.Version)
                : BuildScopedBomRef(dependency.ResolvingModuleType.ToString(), dependency.Id.Name, dependency.Id.Version, relativePath);

            return new SbomDependency
            {
                Ref = dependencyBomRef,
                DependsOn = dependency.GetChildren()
                    .Select(child => relativePath != null && (mavenModuleGraph == null || !mavenModuleGraph.IsModuleGav(child))
                        ? BuildScopedBomRef(dependency.ResolvingModuleType.ToString(),
                            child.Name, child.Version, relativePath)
                        : BuildPurl(dependency.ResolvingModuleType.ToString(), child.Name, child.Version))
                    .ToList()
            };
        }

        private SbomDependency BuildRootSbomDependency(string rootDirectory, List<string> children)
        {
            return new SbomDependency
            {
                Ref = rootDirectory,
                DependsOn = children
            };
        }

        private static SbomProperty BuildSbomProperty(string name, string value)
        {
            return new SbomProperty
            {
                Name = name,
                Value = value
            };
        }

        /// <summary>
        /// Builds a purl for a module's own version using its declared
        /// MavenModuleInfo coordinates — independent of whatever the dependency
        /// tree chose to give it.
        /// </summary>
        private static string BuildModulePurl(DependencyResolutionResult moduleResult)
        {
            // The null-forgiving operator expects a result that has MavenModuleInfo;
            // AddModulesDirectDependencies checks this before each of its calls.
            var info = moduleResult.MavenModuleInfo!;
            var moduleCoordinate = $"{info.GroupId}:{info.ArtifactId}";
            return BuildPurl(moduleResult.ResolvingModuleType.ToString(), moduleCoordinate, info.Version);
        }

        private static string BuildPurl(string resolvingModuleType, string name, string version)
            => $"pkg:{resolvingModuleType.ToLower()}/{name}@{version}";

        /// <summary>
        /// The same purl with "#&lt;relativePath&gt;" appended; code that needs the plain purl back
        /// splits on the first "#".
        /// </summary>
        private static string BuildScopedBomRef(string resolvingModuleType, string name, string version, string relativePath)
            => $"pkg:{resolvingModuleType.ToLower()}/{name}@{version}#{relativePath}";
    }
}
