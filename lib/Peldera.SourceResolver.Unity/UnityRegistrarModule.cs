using Autofac;

namespace Peldera.SourceResolver.Unity;

/// <summary>
/// The Unity package manager as the SourceResolver registrar loads it. The first commit holds no
/// resolver and no execution-environment info request for it, so there is nothing to register.
/// </summary>
public sealed class UnityRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
    }
}
