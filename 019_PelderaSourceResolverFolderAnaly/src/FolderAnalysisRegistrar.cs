/*
 * Autofac module that registers the types of this assembly under the interfaces they implement,
 * creating a new instance on each resolution.
 */
using Autofac;

namespace Peldera.SourceResolver.FolderAnalysis
{
    public sealed class FolderAnalysisRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();
        }
    }
}
