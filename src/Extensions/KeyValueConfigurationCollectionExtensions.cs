/*
 * Sets a key in a key/value configuration collection, updating the existing entry or adding one,
 * so the key is never added twice.
 */
using System.Configuration;

namespace WelsaVik.Extensions
{
    public static class KeyValueConfigurationCollectionExtensions
    {
        public static void AddOrUpdateValue(this KeyValueConfigurationCollection collection, string key, string value)
        {
            // The indexer yields null for a missing key, which picks the add branch.
            var item = collection[key];

            if (item != null)
            {
                item.Value = value;
            }
            else
            {
                var elt = new KeyValueConfigurationElement(key, value);
                collection.Add(elt);
            }
        }
    }
}
