/*
 * Registers the types of the assembly holding AssemblyAnchor under their interfaces, with a new
 * instance per resolve, and registers SbtDependencyResolver under the name that
 * SbtResolutionConfiguration.DependencyResolver returns.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Sbt;

public sealed class SbtRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder
            .RegisterType<SbtDependencyResolver>()
            .Named<IDependencyResolver>(nameof(SbtDependencyResolver));
    }
}
