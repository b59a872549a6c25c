/*
 * Registers every type in AssemblyAnchor's assembly under each interface it implements, with a new
 * instance per resolve, and also registers YarnDependencyResolver under the name
 * "YarnDependencyResolver".
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class YarnRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<YarnDependencyResolver>().Named<IDependencyResolver>("YarnDependencyResolver");
        }
    }
}
