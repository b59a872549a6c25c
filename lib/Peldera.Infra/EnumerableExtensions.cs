/*
 * Small helpers over sequences, collections and task lists, some of which treat null as empty.
 */
namespace Peldera.Infra;

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

    /// <summary>
    /// Unlike IsNullOrEmpty, a null source makes Any throw instead of counting as empty.
    /// </summary>
    public static bool None<T>(this IEnumerable<T> source) => !source.Any();

    /// <summary>
    /// Waits for all the tasks and gives their results in order.
    /// </summary>
    public static Task<T[]> WhenAllAsync<T>(this IEnumerable<Task<T>> tasks) => Task.WhenAll(tasks);

    /// <summary>
    /// Each item goes through Add, so a HashSet keeps only the first of several equal items.
    /// </summary>
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
