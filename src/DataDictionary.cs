using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// Named values of one frame or of a whole run; numbers are boxed doubles.
    /// </summary>
    public class DataDictionary : Dictionary<string, object>
    {
    }

    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds every pair; a key already present throws.
        /// </summary>
        public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            foreach (var pair in source)
            {
                target.Add(pair.Key, pair.Value);
            }
        }
    }
}
