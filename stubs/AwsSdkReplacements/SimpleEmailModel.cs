// Replacement for the request and response types of AWSSDK.SimpleEmail (not served here) that
// Peldera.AwsInfra.ISimpleEmailServiceClient names. The project reads none of their members, so
// they hold none.
namespace Amazon.SimpleEmail.Model;

public class SendEmailRequest
{
}

public class SendEmailResponse
{
}

public class SendTemplatedEmailRequest
{
}

public class SendTemplatedEmailResponse
{
}
