/*
 * Extension helpers for string-keyed dictionaries, where every key lookup ignores case. The Has
 * methods each test for one fixed key. GetStringValue fetches a value by key, and GetAttributeList
 * builds on it to split the AttributeList entry into names. A separate string Contains overload
 * searches with a chosen StringComparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeTra
{
    public static class DictionaryExtentions
    {
        /// <summary>
        /// Returns true when value occurs anywhere in target under the given comparison. An empty
        /// value matches at index 0.
        /// </summary>
        public static bool Contains(this string target, string value, StringComparison comparison)
        {
            return target.IndexOf(value, comparison) >= 0;
        }

        public static bool HasUID(this IDictionary<string, string> data)
        {
            // Keys.Contains here is the LINQ overload that takes a comparer, so "UID" or "Uid"
            // also counts.
            return data.Keys.Contains("uid", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasCN(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("cn", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasSN(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("sn", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasPrimaryEmail(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("primaryEmail", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasCardId(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("lantarioCardID", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasAppId(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("appID", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasResourceId(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("resourceID", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasResourceURI(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("resourceURI", StringComparer.OrdinalIgnoreCase);
        }
        public static bool HasOperation(this IDictionary<string, string> data)
        {
            return data.Keys.Contains("operation", StringComparer.OrdinalIgnoreCase);
        }

        public static string? GetStringValue(this IDictionary<string, string> data, string key)
        {
            // Compares upper-cased forms, so the key "mail" finds an entry stored as "Mail".
            var isKeyFound = data.Keys.ToList().ConvertAll(d => d.ToUpper()).Contains(key.ToUpper());
            // Single throws if two keys differ only in case, such as "cn" and "CN", because both
            // of them match.
            return isKeyFound ? data.Single(x => x.Key.ToUpper() == key.ToUpper()).Value : null;
        }
        public static List<string>? GetAttributeList(this IDictionary<string, string> data)
        {
            List<string> attList = null;
            var listText = data.GetStringValue("AttributeList");
            if (listText != null)
               attList = new List<string>(listText.Split(','));
            return attList;
        }
    }
}
