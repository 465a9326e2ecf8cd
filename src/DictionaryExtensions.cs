using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace RalriVel
{
    /// <summary>
    /// Extensions for <see cref="IDictionary{string, object}"/>
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the value of <paramref name="key">key</paramref> for all cases of resources in Maui.
        /// </summary>
        public static T Get<T>(this ResourceDictionary resources, string key)
        {
            // A missing key fails fast with an exception naming the key, rather than returning a
            // default.
            if (!resources.TryGetValue(key, out var value))
            {
                throw new Exception("Bad resource key " + key);
            }

            // An OnPlatform<T> value is converted to T for the running platform; any other value
            // is cast directly, so a stored value of another type throws InvalidCastException.
            return value is OnPlatform<T> cross ? cross : (T)value;
        }

        /// <summary>
        /// Get a <paramref name="key">key</paramref> value from a <paramref name="dictionary"/>.
        /// If <paramref name="key">key</paramref> does not exists, returns <paramref name="defaultValue"/>.
        /// </summary>
        public static bool ValueAsBool(this IDictionary<string, object> dictionary, string key, bool defaultValue = false)
        {
            // A key that is present but holds a non-bool value (an int or a string "true", say)
            // also yields defaultValue, with no conversion.
            return dictionary.ContainsKey(key) && dictionary[key] is bool ? (bool)dictionary[key] : defaultValue;
        }

        /// <summary>
        /// Get a <paramref name="key">key</paramref> value from a <paramref name="dictionary"/>.
        /// If <paramref name="key">key</paramref> does not exists, returns <paramref name="defaultValue"/>.
        /// </summary>
        public static int ValueAsInt(this IDictionary<string, object> dictionary, string key, int defaultValue = 0)
        {
            // Only a boxed int matches; a long or a numeric string falls back to defaultValue.
            return dictionary.ContainsKey(key) && dictionary[key] is int ? (int)dictionary[key] : defaultValue;
        }

        /// <summary>
        /// Get a <paramref name="key">key</paramref> value from a <paramref name="dictionary"/>.
        /// If <paramref name="key">key</paramref> does not exists, returns <paramref name="defaultValue"/>.
        /// </summary>
        public static string ValueAsString(this IDictionary<string, object> dictionary, string key, string defaultValue = null)
        {
            // A key holding null or a non-string value returns defaultValue.
            return dictionary.ContainsKey(key) && dictionary[key] is string value ? value : defaultValue;
        }
    }
}
