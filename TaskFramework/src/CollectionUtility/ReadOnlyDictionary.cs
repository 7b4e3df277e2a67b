/*
 * Lets callers read a dictionary without copying it, so the owner's later changes show through.
 */
using System.Collections.Generic;

namespace CollectionUtility
{
    /// <summary>
    /// A read-only view of a dictionary that its owner goes on changing.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> dictionary;

        public ReadOnlyDictionary(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        public TValue this[TKey key]
        {
            // A missing key throws, as with the wrapped dictionary.
            get { return dictionary[key]; }
        }

        public bool ContainsKey(TKey key)
        {
            return dictionary.ContainsKey(key);
        }

        public Dictionary<TKey, TValue> GetShallowCopy()
        {
            // Copies only the entries; mutable values, such as an error context's exception list,
            // stay shared.
            return new Dictionary<TKey, TValue>(dictionary);
        }
    }
}
