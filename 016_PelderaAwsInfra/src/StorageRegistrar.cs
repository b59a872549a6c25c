/*
 * Wires storage services into Autofac: four configuration objects are registered first, and the
 * S3, presigned-URL and CloudFront services are built from them and exposed under their
 * interfaces.
 */
using Autofac;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.AwsInfra;

public class StorageRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        var presignGen = builder.RegisterConfiguration<IPresignedUrlGenerator>();
        var s3Config = builder.RegisterConfiguration<IS3ClientConfiguration>();
        var presignGenConfig = builder.RegisterConfiguration<IPresignedUrlGeneratorConfiguration>();
        var cloudFrontClientConfig = builder.RegisterConfiguration<ICloudFrontClientConfiguration>();
        // These three objects are created once while the module loads, so every resolve of their
        // interfaces returns the same shared instance.
        builder.RegisterInstance(new S3Client(s3Config, presignGen))
               .AsImplementedInterfaces();
           
        builder.RegisterInstance(new S3PreSignedUrlGenerator(s3Config))
               .AsImplementedInterfaces();
           
        builder.RegisterInstance(new CloudFrontPreSignedUrlGenerator(presignGenConfig))
               .AsImplementedInterfaces();

        // The lambda defers construction until resolve time, when the logger comes from the
        // container; by Autofac's default lifetime, each resolve builds a new client.
        builder.Register(r =>
               {
                   return new CloudFrontClient(r.Resolve<IExtendedLogger>(),  
                                               presignGen,
                                               cloudFrontClientConfig);
               })
               .AsImplementedInterfaces();
    }
}
