namespace Peldera.MicroserviceCommunication;

/// <summary>
/// The JSON body of an error answer: written by the Mvc error handler, read back by the API client.
/// </summary>
public class ErrorObject
{
    public DateTime Timestamp { get; set; }
    public string RequestId { get; set; }
    public string Path { get; set; }
    public int Status { get; set; }
    public string Error { get; set; }
    public string Message { get; set; }
}
