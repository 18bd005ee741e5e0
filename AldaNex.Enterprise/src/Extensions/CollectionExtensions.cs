using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace AldaNex.Enterprise.Extensions
{
    public static class CollectionExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>Joins the items' strings; also takes non-generic collections such as a DirectoryAttribute.</summary>
        public static string ToDelimitedString(this IEnumerable items, string delimiter)
        {
            return string.Join(delimiter, items.Cast<object>());
        }

        /// <summary>"a=1&amp;b=2", names and values URL-encoded, without a leading "?".</summary>
        public static string ToUrlEncodedString(this NameValueCollection values)
        {
            return string.Join("&", values.AllKeys.SelectMany(key => (values.GetValues(key) ?? new string[0])
                .Select(value => WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value))));
        }
    }
}

namespace AldaNex.Enterprise
{
    /// <summary>
    /// Lives in the root namespace so that it serves files without System.Linq and wins over
    /// Enumerable.ToHashSet where both are in scope.
    /// </summary>
    public static class HashSetExtensions
    {
        public static System.Collections.Generic.HashSet<T> ToHashSet<T>(this System.Collections.Generic.IEnumerable<T> items, System.Collections.Generic.IEqualityComparer<T> comparer = null)
        {
            return new System.Collections.Generic.HashSet<T>(items, comparer);
        }
    }
}
