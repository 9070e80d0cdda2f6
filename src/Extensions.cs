/*
 * Adds a lazy SkipLast that yields every element except the final count, using a queue of count
 * elements as a delay line.
 */
using System.Collections.Generic;

namespace ZenleMex
{
    public static class Extensions
    {
        public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> source, int count)
        {
            var queue = new Queue<T>();

            using (var enumerator = source.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // Once count items are buffered, each new item goes in and the oldest comes
                    // out: [1,2,3,4] with count 2 yields 1 and 2. A count of 0 yields every item,
                    // and a negative count yields nothing.
                    if (queue.Count == count)
                    {
                        do
                        {
                            queue.Enqueue(enumerator.Current);
                            yield return queue.Dequeue();
                        } while (enumerator.MoveNext());
                    }
                    else
                    {
                        queue.Enqueue(enumerator.Current);
                    }
                }
            }
        }
    }
}
