/*
 * Registers this assembly's services with Autofac and adds the Poetry resolver under a name.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
[RemainingModule]
public sealed class PoetryRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every type in the assembly is exposed as each interface it implements, with a new
        // instance on each resolve.
        builder
            .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The name equals nameof(PoetryDependencyResolver), the string that the resolution
        // configuration and resolve options carry.
        builder
            .RegisterType<PoetryDependencyResolver>()
            .Named<IDependencyResolver>("PoetryDependencyResolver");
    }
}
