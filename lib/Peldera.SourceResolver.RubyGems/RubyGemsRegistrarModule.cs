using Autofac;

namespace Peldera.SourceResolver.RubyGems;

/// <summary>
/// The RubyGems package manager as the SourceResolver registrar loads it. The first commit holds no
/// resolver for it: the module registers the execution-environment info handler of this assembly.
/// </summary>
public sealed class RubyGemsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(RubyGemsRegistrarModule).Assembly)
            .AsClosedTypesOf(typeof(MediatR.IRequestHandler<>))
            .InstancePerDependency();
    }
}
