/*
 * A single shared instance that hands out temp paths from Path.GetTempFileName, which creates each
 * file empty in the system temp folder.
 */
using System.IO;

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public sealed class DefaultUserFileSystem : IUserFileSystem
    {
        public static readonly IUserFileSystem Instance = new DefaultUserFileSystem();

        private DefaultUserFileSystem() {}

        public string GetTempFilePath()
        {
            return Path.GetTempFileName();
        }
    }
}
