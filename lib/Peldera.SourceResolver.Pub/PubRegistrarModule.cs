using Autofac;

namespace Peldera.SourceResolver.Pub;

/// <summary>
/// The Pub package manager as the SourceResolver registrar loads it. The first commit holds no
/// resolver and no execution-environment info request for it, so there is nothing to register.
/// </summary>
public sealed class PubRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
    }
}
