/*
 * Adds ContainerBuilder extension methods that each register one Autofac module, so callers opt
 * into storage or Step Functions wiring separately.
 */
using Autofac;
using Peldera.AwsInfra;

namespace Peldera.AwsInfra.Autofac.Extensions;
public static class AutofacExtentions
{
    public static void RegisterStepFunctionsClient(this ContainerBuilder builder)
    {
        builder.RegisterModule<StepFunctionsClientRegistrar>();
    }
    
    public static void RegisterStorage(this ContainerBuilder builder)
    {
        builder.RegisterModule<StorageRegistrar>();
    }
}
