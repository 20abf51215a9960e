using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;

namespace System.Linq
{
    /// <summary>
    /// http://stackoverflow.com/a/2678607
    /// </summary>
    public static class CoreLinqExtensionMethods
    {
        /// <summary>
        /// Converts all values in an <see cref="IEnumerable{T}" />, into a <see cref="Queue{T}" /> collection.
        /// </summary>
        /// <typeparam name="TSource">The type of the elements of <paramref name="source" />.</typeparam>
        /// <param name="source">The <see cref="IEnumerable{T}" /> of items included in the queue.</param>
        /// <returns>A new <see cref="Queue{T}" />.</returns>
        public static Queue<TSource> ToQueue<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Items are queued in enumeration order, so the first element ends up at the head.
            return new Queue<TSource>(source);
        }

        /// <summary>
        /// Returns the current value for the specified key, or the provided default value if the key does not exist.
        /// </summary>
        public static V ValueOrDefault<K, V>(this IDictionary<K, V> source, K key, V defaultValue = default(V))
        {
            // A key that is present always returns its stored value, even if that value is the
            // type's default.
            return source.TryGetValue(key, out var current) ? current : defaultValue;
        }

        /// <summary>
        /// http://stackoverflow.com/questions/1650681/random-sorting-of-listt
        /// </summary>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Each element gets a new Guid key. Because OrderBy is deferred, every enumeration
            // produces a different order.
            return source.OrderBy(_ => Guid.NewGuid());
        }

        /// <summary>
        /// Randomizes the order of the results of the specified query.
        /// </summary>
        /// <typeparam name="T">The type of the t.</typeparam>
        /// <param name="source">The source.</param>
        /// <returns>IQueryable&lt;T&gt;.</returns>
        public static IQueryable<T> Shuffle<T>(this IQueryable<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // This is an expression tree, so the query provider must be able to translate
            // Guid.NewGuid().
            return source.OrderBy(r => Guid.NewGuid());
        }


        /// <summary>
        /// http://stackoverflow.com/questions/419019/split-list-into-sublists-with-linq
        /// </summary>
        [Obsolete("Consider using the .NET6 extension method .Chunk().")]
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int size)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Checked here so a size of 0 or less fails at the call site.
            if (size < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            // The last chunk may be shorter. For example, 10 items with size 3 give chunks of 3,
            // 3, 3 and 1.
            return source.Chunk(size);
        }

        /// <summary>
        /// Convert numbers into a grid based page index or skip/take values for use in skip/take calls.  All
        /// results will be startinf at 1.
        /// </summary>
        /// <typeparam name="T">Object type in the queryable.</typeparam>
        /// <param name="query">The queryable to perform the action on.</param>
        /// <param name="options">A <see cref="ValueTuple{T1,T2}" /> containing the page index and page size.</param>
        /// <returns>Returns a <see cref="IQueryable{T}" />.</returns>
        public static IQueryable<T> ApplyPaging<T>(this IOrderedQueryable<T> query, (int PageIndex, int PageSize) options)
        {
            // PageIndex starts at 1. Page 3 with size 20 skips 40 and takes 20. An ordered query
            // is required so that pages stay stable.
            return query.Skip((options.PageIndex - 1) * options.PageSize).Take(options.PageSize);
        }

        /// <summary>
        /// http://stackoverflow.com/questions/13119198/lookupk-tkey-tvalue-mapping-of-lookupk-tkey-tvalueout-via-a-function
        /// </summary>
        public static ILookup<TKey, TValueOut> Transform<TKey, TValue, TValueOut>(
            this ILookup<TKey, TValue> lookup
          , Func<TValue, TValueOut> selector)
        {
            // Flattens each group into key/value pairs and regroups them. Every lookup group has
            // at least one element, so no key is lost, and ToLookup runs the selector once per
            // element right away.
            return
                lookup.SelectMany(
                        g => g
                      , (g, v) => new KeyValuePair<TKey, TValueOut>(g.Key, selector(v)))
                    .ToLookup(kvp => kvp.Key, kvp => kvp.Value);
        }
    }
}
