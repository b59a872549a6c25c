using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Bower.Services
{
    public interface IBowerService
    {
        Task<bool> IsInstalled();

        /// <summary>
        /// The rows of the dependency tree of the bower.json in the directory.
        /// </summary>
        Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveDependencyTree(string directory, string configFilePath);

        /// <summary>
        /// True when the last tree was put together from the dependencies that could be resolved
        /// one by one, after the whole tree failed.
        /// </summary>
        bool IsPartialResults();
    }
}
