/*
 * Extension helpers for sequences, collections, lists and concurrent queues: enumeration, checks,
 * sorted insertion, padding and removal by predicate. Every InsertSorted overload ends in the
 * IComparer version. InsertRangeSorted feeds items through it one by one, so a list that starts
 * sorted stays sorted after each insertion. Assert and EnsureSize are lazy iterators, so their
 * checks and padding run only as the result is enumerated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JallaBex.Support
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Walks the enumerator from wherever it currently stands and advances it in place, so
        /// enumerating the result a second time continues rather than restarts.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this IEnumerator<T> enumerator)
        {
            while(enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }
        }

        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> collection)
        {
            foreach(var c in collection)
            {
                source.Add(c);
            }
        }

        /// <summary>
        /// An element that fails predicate throws the supplied exception only when enumeration
        /// reaches it, after every earlier element has already been yielded.
        /// </summary>
        public static IEnumerable<T> Assert<T>(this IEnumerable<T> source, Func<T, bool> predicate, Func<Exception> exceptionSupplier)
        {
            foreach(var e in source)
            {
                if(!predicate(e)) throw exceptionSupplier();

                yield return e;
            }
        }

        /// <summary>
        /// Keeps dequeuing until IsEmpty, so items enqueued by other threads during the loop are
        /// removed too.
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> source)
        {
            while(!source.IsEmpty)
            {
                T result;
                source.TryDequeue(out result);
            }
        }

        /// <summary>
        /// Tries every start offset i and compares the next sampleSize elements. For example,
        /// source [1,2,3,4] and second [2,3] match at i = 1. Near the end Take returns fewer than
        /// sampleSize elements, so those windows cannot match.
        /// </summary>
        public static bool ContainsSequence<T>(this IEnumerable<T> source, IEnumerable<T> second)
        {
            if(source == null || !source.Any()) return false;
            if(second == null || !second.Any()) return false;

            var numSamples = source.Count();
            var sampleSize = second.Count();
            var i = 0;
            while(i < numSamples)
            {
                if(source.Skip(i).Take(sampleSize).SequenceEqual(second)) return true;
                i++;
            }

            return false;
        }

        /// <summary>
        /// Keeps the first element of each key group, in the order the keys first appear. GroupBy
        /// reads the whole source before the first result is produced.
        /// </summary>
        public static IEnumerable<TSource> Distinct<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return source.GroupBy(keySelector).Select(g => g.First());
        }

        /// <summary>
        /// Arrays and ILists are indexed directly. An index past their end drops into the default
        /// branch, which walks the enumerator and also ends with null. A null source or negative
        /// index gives null.
        /// </summary>
        public static TSource? ElementAtOrNull<TSource>(this IEnumerable<TSource> source, int index) where TSource : struct
        {
            if(source != null && index >= 0)
            {
                switch(source)
                {
                    case TSource[] array when index < array.Length:
                        return array[index];
                    case IList<TSource> list when index < list.Count:
                        return list[index];
                    default:
                        using(var enumerator = source.GetEnumerator())
                        {
                            while(enumerator.MoveNext())
                            {
                                if(index == 0) return enumerator.Current;
                                index--;
                            }
                        }
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Yields exactly length elements: a longer source is cut off and a shorter one is padded
        /// with fillValue. For example, int [1,2] with length 4 gives [1,2,0,0].
        /// </summary>
        public static IEnumerable<T> EnsureSize<T>(this IEnumerable<T> source, int length, T fillValue = default(T))
        {
            using(var enumerator = source.GetEnumerator())
            {
                int i = 0;
                while(i < length)
                {
                    yield return enumerator.MoveNext() ? enumerator.Current : fillValue;
                    i++;
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Only one enumeration is started, so a one-shot sequence keeps its
            // first element.
            if(source == null) return;
            foreach(var c in source)
            {
                action(c);
            }
        }

        /// <summary>
        /// Passes each element together with its zero-based position; a null source does nothing.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<int, T> action)
        {
            if(source == null) return;
            using(var enumerator = source.GetEnumerator())
            {
                var counter = 0;
                while(enumerator.MoveNext())
                {
                    action(counter, enumerator.Current);
                    counter++;
                }
            }
        }

        public static void InsertSorted<T>(this IList<T> source, T item) where T : IComparable<T>
        {
            InsertSorted(source, item, (o1, o2) => o1.CompareTo(o2));
        }

        public static void InsertSorted<T>(this IList<T> source, T item, Comparison<T> comparison)
        {
            InsertSorted(source, item, Comparer<T>.Create(comparison));
        }

        /// <summary>
        /// Appending when item is not below the last element, and prepending when it is not above
        /// the first, avoids copying the list. Otherwise BinarySearch runs on a copy and returns
        /// either a match index or the bitwise complement of the insertion point, which ~ turns
        /// back into the index. The list must already be sorted by comparer.
        /// </summary>
        public static void InsertSorted<T>(this IList<T> source, T item, IComparer<T> comparer)
        {
            if(source.Count == 0) source.Add(item);
            else if(comparer.Compare(item, source.Last()) >= 0) source.Add(item);
            else if(comparer.Compare(item, source.First()) <= 0) source.Insert(0, item);
            else
            {
                int index = Array.BinarySearch(source.ToArray(), item, comparer);
                if(index < 0) index = ~index;

                source.Insert(index, item);
            }
        }

        public static void InsertRangeSorted<T>(this IList<T> source, IEnumerable<T> items) where T : IComparable<T>
        {
            InsertRangeSorted(source, items, (o1, o2) => o1.CompareTo(o2));
        }

        public static void InsertRangeSorted<T>(this IList<T> source, IEnumerable<T> items, Comparison<T> comparison)
        {
            InsertRangeSorted(source, items, Comparer<T>.Create(comparison));
        }

        public static void InsertRangeSorted<T>(this IList<T> source, IEnumerable<T> items, IComparer<T> comparer)
        {
            items.ForEach(item => source.InsertSorted(item, comparer));
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        /// <summary>
        /// Iterates over a snapshot so that removing from source does not disturb the loop. Returns
        /// true at the first match that Remove reports as actually removed.
        /// </summary>
        public static bool Remove<T>(this ICollection<T> source, Predicate<T> match)
        {
            foreach(var item in source.ToArray())
            {
                if(match(item) && source.Remove(item)) return true;
            }

            return false;
        }

        /// <summary>
        /// Each matching entry in the snapshot leads to one Remove call, and the count rises only
        /// when that call reports a removal.
        /// </summary>
        public static int RemoveAll<T>(this ICollection<T> source, Predicate<T> match)
        {
            var i = 0;
            foreach(var item in source.ToArray())
            {
                if(match(item) && source.Remove(item)) i++;
            }

            return i;
        }

        /// <summary>
        /// Returns true only when the sequence holds exactly one element, reading at most two.
        /// Empty or longer sequences give false and default instead of throwing.
        /// </summary>
        public static bool Single<T>(this IEnumerable<T> source, out T result)
        {
            using(var enumerator = source.GetEnumerator())
            {
                if(enumerator.MoveNext())
                {
                    var res = enumerator.Current;
                    if(!enumerator.MoveNext())
                    {
                        result = res;
                        return true;
                    }
                }
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// Removes leading entries equal to trimValue, compared with object.Equals, in place, and
        /// returns the same list instance.
        /// </summary>
        public static IList<T> TrimStart<T>(this IList<T> source, T trimValue)
        {
            while(source.Count > 0 && Equals(source[0], trimValue))
            {
                source.RemoveAt(0);
            }

            return source;
        }

        /// <summary>
        /// Runs action only when an item was actually dequeued; an empty queue does nothing.
        /// </summary>
        public static void TryDequeue<T>(this ConcurrentQueue<T> source, Action<T> action)
        {
            T res;
            if(source.TryDequeue(out res)) action(res);
        }
    }
}
