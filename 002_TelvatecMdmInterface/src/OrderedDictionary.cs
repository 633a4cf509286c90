/*
 * Keeps a hash table for lookups and a parallel list of keys for order. Every method that changes
 * the dictionary updates both, so the list holds each key of the table once, in the order it was
 * first added. Keys, Values and the enumerator each build a new list from that key list. Callers
 * therefore get copies that later changes do not touch, at the cost of one pass over all entries
 * per call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telvatec.Common.Collections
{
    /// <summary>
    /// A dictionary that enumerates its entries in the order they were added.
    /// </summary>
    public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
    }

    /// <summary>
    /// Keys are looked up through a hash table with the given comparer; keys, values and the
    /// enumerator follow insertion order. Replacing the value of a key keeps its place.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : IOrderedDictionary<TKey, TValue>
    {
        /// <summary>
        /// Holds the values and decides key equality; Count, lookups and membership tests all come
        /// from here.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _dictionary;
        /// <summary>
        /// Keys in insertion order; a key keeps its place when its value is replaced and leaves
        /// only through Remove or Clear.
        /// </summary>
        private readonly List<TKey> _keys = new List<TKey>();

        public OrderedDictionary(IEqualityComparer<TKey> comparer)
        {
            // Remove also searches _keys with this comparer, so the order list and the table agree
            // on which keys are equal.
            _dictionary = new Dictionary<TKey, TValue>(comparer);
        }

        public TValue this[TKey key]
        {
            // A missing key throws KeyNotFoundException from the inner Dictionary.
            get { return _dictionary[key]; }
            set
            {
                // The check comes before the assignment: setting a, then b, then a again leaves
                // the order a, b with a's new value.
                if (!_dictionary.ContainsKey(key))
                    _keys.Add(key);
                _dictionary[key] = value;
            }
        }

        public ICollection<TKey> Keys
        {
            // A copy, so a caller cannot reorder or change the internal key list through it.
            get { return _keys.ToList(); }
        }

        public ICollection<TValue> Values
        {
            // Values are looked up one by one in key order, so the n-th value belongs to the n-th
            // key of Keys.
            get { return _keys.Select(k => _dictionary[k]).ToList(); }
        }

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            // Dictionary.Add runs first, so a duplicate key throws before the key list is touched
            // and no key is listed twice.
            _dictionary.Add(key, value);
            _keys.Add(key);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _dictionary.Clear();
            _keys.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // The key is matched with the table's comparer and the value with the default comparer
            // of TValue.
            return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // The array needs room for Count entries from arrayIndex on; otherwise the write
            // throws IndexOutOfRangeException after part of it is filled.
            foreach (var item in this)
                array[arrayIndex++] = item;
        }

        public bool Remove(TKey key)
        {
            // A missing key returns false without scanning the list.
            if (!_dictionary.Remove(key))
                return false;
            var comparer = _dictionary.Comparer;
            // The list holds the same keys as the table, so the search finds the key the table
            // just removed; the search is a linear scan.
            _keys.RemoveAt(_keys.FindIndex(k => comparer.Equals(k, key)));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when both the key and its value match.
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // A snapshot, so the dictionary may change while a caller enumerates it.
            return _keys.Select(k => new KeyValuePair<TKey, TValue>(k, _dictionary[k])).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
