/*
 * Runs a dispose action at most once: an atomic compare-and-swap marks the first call, so repeated
 * or concurrent calls return at once. The flag is set before the action runs, so an action that
 * throws is logged, not rethrown, and never retried.
 */
using System;
using System.Threading;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class Disposable : IDisposable
    {
        private readonly Action _disposeOperation;
        private readonly IExtendedLogger _logger;

        private int _isDisposedWhenNotZero;

        public Disposable(Action disposeOperation, IExtendedLogger logger)
        {
            _disposeOperation = disposeOperation;
            _logger = logger;
        }

        /// <summary>
        /// Does nothing, so its null logger is never reached.
        /// </summary>
        public static readonly IDisposable Empty = new Disposable(() => {}, null);

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
            {
                return;
            }

            try
            {
                _disposeOperation();
            }
            catch (Exception exception)
            {
                _logger.Error("Could not perform the specified dispose operation due to an error", exception);
            }
        }
    }
}
