/*
 * Creates a DisposableFolder for temporary files from the scan arguments and the project path.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.TempFolderManagement;

public interface ITempFolderCreator
{
    DisposableFolder CreateFolderForTemporaryFiles(IScanArguments scanArguments, string projectPath);
}
