/*
 * Contract for fetching a project archive from a URL and unpacking it into a folder.
 */
using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader
{
    public interface IProjectCodeDownloader
    {
        Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath);
    }
}
