using Autofac;

namespace Peldera.SourceResolver.CocoaPods;

/// <summary>
/// The CocoaPods package manager as the SourceResolver registrar loads it. The first commit holds no
/// resolver for it: the module registers the execution-environment info handler of this assembly.
/// </summary>
public sealed class CocoaPodsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(CocoaPodsRegistrarModule).Assembly)
            .AsClosedTypesOf(typeof(MediatR.IRequestHandler<>))
            .InstancePerDependency();
    }
}
