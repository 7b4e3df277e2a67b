using System.Collections.Generic;

namespace CollectionUtility
{
    public static class DictionaryUtil
    {
        /// <summary>
        /// Adds the key, or replaces the value it already has.
        /// </summary>
        public static void AddOrUpdateDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
