using System.Collections.Generic;

namespace Alsaren.Infrastructure
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A null dictionary and a missing key both give default(TValue).
        /// </summary>
        public static TValue TryGetItem<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
