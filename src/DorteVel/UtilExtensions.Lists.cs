using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DorteVel.Collections.Generic;

namespace DorteVel
{
    internal static partial class UtilExtensions
    {
        #region Add
        [DebuggerStepThrough]
        public static void Add<TKey, TValue>(this IList<SettableKeyValuePair<TKey, TValue>> list, TKey key, TValue val)
        {
            list.Add(new SettableKeyValuePair<TKey, TValue>(key, val));
        }

        [DebuggerStepThrough]
        public static void AddRange<TKey, TValue>(this IList<SettableKeyValuePair<TKey, TValue>> list, IEnumerable<TKey> keys, TValue val)
        {
            foreach (var k in keys)
                list.Add(new SettableKeyValuePair<TKey, TValue>(k, val));
        }

        [DebuggerStepThrough]
        public static IList<TKey> Keys<TKey, TValue>(this IEnumerable<SettableKeyValuePair<TKey, TValue>> items)
        {
            IList<TKey> keys = new List<TKey>();
            keys.AddRange(items.Select(pair => pair.Key));
            return keys;
        }

        [DebuggerStepThrough]
        public static IList<TValue> Values<TKey, TValue>(this IEnumerable<SettableKeyValuePair<TKey, TValue>> items)
        {
            IList<TValue> values = new List<TValue>();
            values.AddRange(items.Select(pair => pair.Value));
            return values;
        }

        /// <summary>
        /// A List&lt;TKey&gt; takes its own bulk AddRange; any other IList is filled one item at a
        /// time.
        /// </summary>
        [DebuggerStepThrough]
        public static void AddRange<TKey>(this IList<TKey> list, IEnumerable<TKey> items)
        {
            if (list is List<TKey>)
            {
                ((List<TKey>)list).AddRange(items);
                return;
            }

            foreach (TKey key in items)
            {
                list.Add(key);
            }
        }

        [DebuggerStepThrough]
        public static void InsertRange<T>(this IList<T> list, int index, IEnumerable<T> collection)
        {
            if (collection == null)
                throw new ArgumentNullException("collection", "Null collection passed to InsertRange");

            if (index < 0 || index > list.Count)
                throw new ArgumentOutOfRangeException("index", "Index must be >=0 and <= Count");

            // An index equal to Count appends, since Insert at that position would behave the
            // same.
            if (index == list.Count)
            {
                list.AddRange(collection);
                return;
            }

            int additional = 0;
            foreach (var item in collection)
            {
                // The offset keeps the inserted items in their original order, so inserting [x, y]
                // at 1 into [a, b] gives [a, x, y, b].
                list.Insert(index + additional, item);
                ++additional;
            }
        }
        #endregion

        #region Remove

        [DebuggerStepThrough]
        public static void RemoveRange<TKey>(this IList<TKey> list, int index, int count)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", "index must be >= 0");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count", "count must be >= 0");
            if (index + count > list.Count)
                throw new ArgumentException("Invalid range", "index");

            // Removing at the same index count times removes the whole range, since each removal
            // shifts the next item down to index.
            for (int i = 0; i < count; i++)
                list.RemoveAt(index); // each time we remove an element the location of the next one changes to index
        }

        // Non-destructive
        [DebuggerStepThrough]
        public static IList<TKey> GetRange<TKey>(this IList<TKey> list, int index, int count)
        {
            // Returns a copy; changes to the result do not touch the source list.
            return list.ToList().GetRange(index, count);
        }

        #endregion

        #region Sort
        [DebuggerStepThrough]
        public static void Sort<TKey>(this IList<TKey> list, Comparison<TKey> comparison)
        {
            // Sorts a copy and then refills the list, so the list is empty for a moment and any
            // other reader could see that.
            var sorted = list.ToList();
            sorted.Sort(comparison);
            list.Clear();

            list.AddRange(sorted);
        }
        #endregion

        #region Find
        /// <summary>
        /// Each Find and FindIndex overload copies the sequence into a List first, so the work is
        /// linear in the sequence length on every call.
        /// </summary>
        [DebuggerStepThrough]
        public static TKey Find<TKey>(this IEnumerable<TKey> list, Predicate<TKey> match)
        {
            return list.ToList().Find(match);
        }

        [DebuggerStepThrough]
        public static int FindIndex<TKey>(this IEnumerable<TKey> list, Predicate<TKey> match)
        {
            return list.ToList().FindIndex(match);
        }

        [DebuggerStepThrough]
        public static int FindIndex<TKey>(this IEnumerable<TKey> list, int startIndex, Predicate<TKey> match)
        {
            return list.ToList().FindIndex(startIndex, match);
        }

        [DebuggerStepThrough]
        public static int FindIndex<TKey>(this IEnumerable<TKey> list, int startIndex, int count, Predicate<TKey> match)
        {
            return list.ToList().FindIndex(startIndex, count, match);
        }
        #endregion

        #region Misc

        /// <summary>
        /// Given a comparer function, a starting index and a starting value, find
        /// the index of an item later in the list with the same starting value
        /// </summary>
        /// <typeparam name="TList">The type used by items in the list to search</typeparam>
        /// <typeparam name="TComparer">The type compared against by the comparer function</typeparam>
        /// <param name="items">The list to search</param>
        /// <param name="startIndex">The index to start searching</param>
        /// <param name="startVal">The initial index value if close is passed</param>
        /// <param name="endVal">The close index value if close is passed</param>
        /// <param name="comparer">The comparer function to compare items in the list to the start and end values</param>
        /// <returns>The index of the item located after the first instance when successively incremented you find a count of all previous instances matching that of the first instance minus the number of all instances which match endVal starting with index startIndex</returns>
        [DebuggerStepThrough]
        public static int IndexOfClose<TList, TComparer>(this IEnumerable<TList> items, int startIndex, TComparer startVal,
                                                         TComparer endVal, Func<TList, TComparer, bool> comparer)
        {
            if (items == null)
                throw new ArgumentNullException("items", "Null collection passed to IndexOfClose.");

            if (comparer == null)
                throw new ArgumentNullException("comparer", "Null comparer function passed to IndexOfClose.");

            var list = items.ToList();

            if (startIndex < 0 || startIndex >= list.Count)
                throw new ArgumentOutOfRangeException("startIndex", startIndex, 
                    string.Format("Invalid startIndex passed to IndexOfClose. 0 <= startIndex < {0}. Passed startIndex: {1}", list.Count, startIndex));

            // The item at startIndex must itself match startVal, otherwise there is nothing to
            // close.
            if (!comparer(list[startIndex], startVal))
                throw new FormatException(string.Format("Invalid opening item at position {0}.", startIndex));

            // Tracks nesting depth: an opener adds one, a closer takes one away, so in "( ( ) )"
            // starting at 0 the match is at 3.
            int count = 1;
            int current = startIndex + 1;

            while (count > 0 && current < list.Count)
            {
                // An item matching both startVal and endVal counts only as an opener.
                if (comparer(list[current], startVal))
                    ++count;
                else if (comparer(list[current], endVal))
                    --count;
                
                ++current;
            }

            if (count != 0)
                throw new FormatException(string.Format("No closing item found starting at position {0}", startIndex));

            // current has already moved past the closer, so stepping back one gives the closer's
            // own index.
            return --current;
        }
        #endregion
    }
}
