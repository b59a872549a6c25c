using System.ComponentModel.DataAnnotations;

namespace Peldera.MicroserviceCommunication.Mvc.Configuration;

/// <summary>
/// Configures how the microservice will behave including swagger setup, health checks parameters and others.
/// </summary>
public class PelderaMicroserviceConfiguration
{
    /// <summary>
    /// The name of the microservice to be used on health checks and telemetry.
    /// </summary>
    public string ServiceName { get; init; } = "unknown";

    /// <summary>
    /// The semantic version of the microservice.
    /// </summary>
    public string Version { get; init; } = "0.0";

    /// <summary>
    /// The environment name (Development, Homolog or Production)
    /// </summary>
    public string Environment { get; init; } = "unknown";

    /// <summary>
    /// Whether to enable HTTP compression.
    /// </summary>
    public bool EnableResponseCompression { get; init; } = true;

    /// <summary>
    /// Whether to enable HTTP compression also for responses with HTTPs.
    /// </summary>
    public bool EnableResponseCompressionForHttps { get; init; }

    /// <summary>
    /// Whether to enable OpenAPI/Swagger
    /// </summary>
    public bool EnableOpenApi { get; init; } = true;

    /// <summary>
    /// Configuration to whether the std exception handler should be used
    /// </summary>
    [Obsolete("This configuration will be removed on next major version, being the only exception handler pattern supported.")]
    public bool UseExceptionHandler { get; init; } = true;

    /// <summary>
    /// Whether to enable Open Telemetry (Metrics, Traces and Logs export)
    /// </summary>
    public bool EnableOtel { get; init; } = false;

    /// <summary>
    /// Whether to enable APM (Application Performance Metrics)
    /// </summary>
    public bool EnableApm { get; init; } = true;
}
