/*
 * Abstracts checking for the lerna tool and running its bootstrap in a directory.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services
{
    public interface ILernaService
    {
        Task<bool> IsInstalled();

        Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag);
    }
}
