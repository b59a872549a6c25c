/*
 * Autofac module that registers four proxy, client and server providers as singletons under their
 * interfaces, so each resolve of an interface returns one shared instance for the life of the
 * container.
 */
using Autofac;
using Peldera.SastCorrelationInfra.Interfaces;

namespace Peldera.SastCorrelationInfra;

public class SastProviderRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SastProxyClient>().As<ISastProxyClient>().SingleInstance();
        builder.RegisterType<SastProxyProvider>().As<ISastProxyProvider>().SingleInstance();
        builder.RegisterType<SastClientsProvider>().As<IClientsProvider>().SingleInstance();
        builder.RegisterType<SastServerProvider>().As<ISastServerProvider>().SingleInstance();
    }
}
