using Amazon.SimpleEmail.Model;
using Peldera.AwsInfra;
using Xunit;

namespace Aws.Tests;

public class SimpleEmailServiceClientTests
{
    /// <summary>
    /// A mail sender written against the interface and the SDK's request types (here their
    /// replacement in stubs/AwsSdkReplacements) builds and is called through the contract.
    /// </summary>
    [Fact]
    public async Task MailSendersImplementTheContractOverTheSdkModel()
    {
        ISimpleEmailServiceClient client = new RecordingClient();

        await client.SendEmailAsync(new SendEmailRequest());
        await client.SendTemplatedEmailAsync(new SendTemplatedEmailRequest(), CancellationToken.None);

        Assert.Equal(new[] { nameof(SendEmailRequest), nameof(SendTemplatedEmailRequest) }, ((RecordingClient)client).Sent);
    }

    private sealed class RecordingClient : ISimpleEmailServiceClient
    {
        public List<string> Sent { get; } = new();

        public Task<SendTemplatedEmailResponse> SendTemplatedEmailAsync(SendTemplatedEmailRequest request,
            CancellationToken token = default)
        {
            Sent.Add(request.GetType().Name);
            return Task.FromResult(new SendTemplatedEmailResponse());
        }

        public Task<SendEmailResponse> SendEmailAsync(SendEmailRequest request, CancellationToken token = default)
        {
            Sent.Add(request.GetType().Name);
            return Task.FromResult(new SendEmailResponse());
        }
    }
}
