/*
 * Contract that supplies a temporary file path.
 */
namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public interface IUserFileSystem
    {
        string GetTempFilePath();
    }
}
