using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.TopologyResolution;

namespace Peldera.SourceResolver.TopologyResolution;

/// <summary>
/// Topology 配置生成器
/// </summary>
public interface ITopologyResolutionConfigurationGenerator
{
    /// <summary>
    /// 根据文件名生成配置
    /// </summary>
    Task<IEnumerable<TopologyResolveParams>> GetConfigurationsForTopology(IEnumerable<FileMetadata> files);
}
