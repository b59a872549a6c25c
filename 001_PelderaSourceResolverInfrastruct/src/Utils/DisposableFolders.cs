/*
 * Deletes a set of folders recursively once, on the first Dispose, skipping those that no longer
 * exist. A failed delete is logged by Disposable and ends the loop, so later paths in the
 * collection stay on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class DisposableFolders : IDisposable
    {
        private readonly Disposable _folderCleaner;

        public DisposableFolders(ICollection<string> paths, IExtendedLogger logger)
        {
            Paths = paths;
            _folderCleaner = new Disposable(() =>
            {
                foreach (var path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        new DirectoryInfo(path).Delete(true);
                    }
                }
            }, logger);
        }

        private ICollection<string> Paths { get; }

        public void Dispose()
        {
            _folderCleaner.Dispose();
        }

        public override string ToString()
        {
            return Paths.ToString();
        }
    }
}
