/*
 * Declares the plain and templated email-sending calls, each taking an SES request model and an
 * optional cancellation token.
 */
using Amazon.SimpleEmail.Model;
using JetBrains.Annotations;

namespace Peldera.AwsInfra;

[PublicAPI]
public interface ISimpleEmailServiceClient {
    Task<SendTemplatedEmailResponse> SendTemplatedEmailAsync(SendTemplatedEmailRequest request,
        CancellationToken token = default);

    Task<SendEmailResponse> SendEmailAsync(SendEmailRequest request, CancellationToken token = default);
}
