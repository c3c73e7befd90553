/*
 * Buffers an async sequence into a list; the null check sits outside the local async function, so
 * it throws when the method is called rather than when the task is awaited.
 */
namespace BraroLio.Shared.Extensions;

public static class AsyncEnumerableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IAsyncEnumerable<T> source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        async Task<List<T>> CollectAsync()
        {
            List<T> list = new List<T>();
            await foreach (T item in source)
                list.Add(item);

            return list;
        }

        return CollectAsync();
    }
}
