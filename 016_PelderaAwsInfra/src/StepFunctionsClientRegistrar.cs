using Amazon.StepFunctions;
using Autofac;

namespace Peldera.AwsInfra;

/// <summary>
/// Registers one Step Functions client for the container's lifetime.
/// </summary>
public class StepFunctionsClientRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AmazonStepFunctionsClient>().As<IAmazonStepFunctions>().SingleInstance();
    }
}
