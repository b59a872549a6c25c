/*
 * Registers with Autofac the connectors that link resolution steps. A work distributor spreads a
 * collection of manifest configurations over the registered steps. One fallback segment per
 * dependency type takes only configurations that are not ignored and match that type. An
 * aggregation connector then combines the results. Most registrations are per lifetime scope, so
 * instances are shared within one scope.
 */
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Modules;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver.Pipeline.Local
{

    public sealed class AsyncExecutionConnectorsModule<TContext> : Module where TContext : IScanContext
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Each closed PassThroughConnector type is exposed as itself and as all of its
            // interfaces, with one instance per lifetime scope.
            builder.RegisterGeneric(typeof(PassThroughConnector<,>)).AsImplementedInterfaces().AsSelf().InstancePerLifetimeScope();

            // The identity selector hands the incoming collection's items to the steps as they
            // are. Resolving IEnumerable collects every registered IPipelineStep for
            // ManifestResolvingConfiguration.
            builder.Register<WorkDistributionConnector<ICollection<ManifestResolvingConfiguration>, ManifestResolvingConfiguration, TContext>>(ctx =>
                    new WorkDistributionConnector<ICollection<ManifestResolvingConfiguration>, ManifestResolvingConfiguration, TContext>(
                        configs => configs,
                        ctx.Resolve<IEnumerable<IPipelineStep<ManifestResolvingConfiguration, TContext>>>()))
                .AsImplementedInterfaces().InstancePerLifetimeScope();

            // The Maven ordering key gives MavenActivator -1 and every other step 1, so the
            // activator sorts apart from the rest. In the third delegate, && binds tighter than
            // ||. It returns true when HandleError returns false, or when the status is Incomplete
            // and partial results are requested. A null value or result fails the status test. The
            // cast requires the context to be an IProjectContext.
            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new MavenResolutionModule<TContext>(),
                "MavenDependencyResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.Maven,
                step => step is MavenActivator<TContext> ? -1 : 1,
                (value, context, payload) =>
                    !payload.HandleError((d, f) => { }) ||
                    value?.DependencyResolutionResult?.DependencyResolverStatus == DependencyResolverStatus.Incomplete &&
                    ((IProjectContext)context).ScanArguments.ShouldResolvePartialResults)
                .InstancePerLifetimeScope();

            // In this segment and the ones below, every step gets the same ordering key, 1. Unlike
            // Maven's, the third delegate returns HandleError's result without negating it.
            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new DockerResolutionModule<TContext>(),
                "DockerResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.Docker,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new IvyResolutionModule<TContext>(),
                "IvyResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.Ivy,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            // The SwiftPm segment has the same shape as Docker's, keyed on DependencyType.SwiftPm.
            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new SwiftPmResolutionModule<TContext>(),
                "SwiftPmDependencyResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.SwiftPm,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new CocoaPodsResolutionModule<TContext>(),
                "CocoaPodsResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.CocoaPods,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new CarthageResolutionModule<TContext>(),
                "CarthageResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.Carthage,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            // Go configurations use DependencyType.Go, with the same equal ordering and error
            // delegate.
            builder.RegisterFallbackStepsIteratorPipelineSegment(
                new GoModulesResolutionModule<TContext>(),
                "GoModulesDependencyResolution",
                (input, context) => !input.IsIgnored && input.ResolveOptions.DependencyType == DependencyType.Go,
                step => 1,
                (value, d, payload) => payload.HandleError((_, f) => { }))
                .InstancePerLifetimeScope();

            // No lifetime is set, so Autofac's default applies and each resolve creates a new
            // instance.
            builder.RegisterGeneric(typeof(DependencyCommandConnector<,>)).AsImplementedInterfaces();

            // The branch count is read from whichever context is passed in at call time, not fixed
            // at registration.
            builder.Register(ctx =>
                    new AggregationConnector<ResolutionResults, TContext>(
                        context => context.GetContextValue<int>(PipelineConsts.NumberOfResolutionBranchesKey),
                        ctx.Resolve<IEnumerable<IAggregationPipelineStep<OptionalValue<ResolutionResults>, TContext>>>()))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
        }
    }
}
