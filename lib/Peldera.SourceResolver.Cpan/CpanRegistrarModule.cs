using Autofac;

namespace Peldera.SourceResolver.Cpan;

/// <summary>
/// The Cpan package manager as the SourceResolver registrar loads it. The first commit holds no
/// resolver for it: the module registers the execution-environment info handler of this assembly.
/// </summary>
public sealed class CpanRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(CpanRegistrarModule).Assembly)
            .AsClosedTypesOf(typeof(MediatR.IRequestHandler<>))
            .InstancePerDependency();
    }
}
