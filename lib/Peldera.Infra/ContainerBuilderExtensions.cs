using Autofac;

namespace Peldera.Infra;

public static class ContainerBuilderExtensions
{
    /// <summary>
    /// Loads the configuration from environment variables now and registers it as a single
    /// instance; the loaded configuration is returned for use while building.
    /// </summary>
    public static T RegisterConfiguration<T>(this ContainerBuilder builder) where T : class
    {
        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<T>();
        builder.RegisterInstance(configuration).As<T>().SingleInstance();
        return configuration;
    }
}
