// Replacement for the client of AWSSDK.StepFunctions (not served here): the type that
// StepFunctionsClientRegistrar registers, with no calls to the service, since nothing in the
// project calls one.
namespace Amazon.StepFunctions;

public interface IAmazonStepFunctions : IDisposable
{
}

public class AmazonStepFunctionsClient : IAmazonStepFunctions
{
    public void Dispose()
    {
    }
}
