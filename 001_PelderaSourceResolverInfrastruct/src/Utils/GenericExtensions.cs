/*
 * Wraps any value in an already completed task, so 5.ToTask() awaits to 5 at once.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class GenericExtensions
    {
        public static Task<T> ToTask<T>(this T source)
        {
            return Task.FromResult(source);
        }
    }
}
