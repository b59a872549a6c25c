using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class AsyncExtensions
    {
        /// <summary>
        /// Runs the action for each item, one after another.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> action)
        {
            foreach (var item in source)
            {
                await action(item);
            }
        }

        /// <summary>
        /// Lets the block take no more items and waits until it has processed those it holds.
        /// </summary>
        public static Task CompleteAndWaitAsync<T>(this ActionBlock<T> block)
        {
            block.Complete();
            return block.Completion;
        }
    }
}
