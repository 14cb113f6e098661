/*
 * Formats sequences for logging, using each item's own ToString. Plain elements are comma-joined
 * inside square brackets, and key-value pairs are written as key:value inside braces.
 */
using System.Collections.Generic;

namespace SELVILOR.Misc;

public static class CollectionExt
{
    public static string ToDetailString<T>(this IEnumerable<T> list)
    {
        // An empty sequence gives "[]".
        return "[" + string.Join(", ", list) + "]";
    }
    
    public static string ToDetailString<T1, T2>(this IEnumerable<KeyValuePair<T1, T2>> dict)
    {
        List<string> list = new List<string>();
        foreach (var item in dict)
        {
            list.Add($"{item.Key}:{item.Value}");
        }
        return "{" + string.Join(", ", list) + "}";
    }
}
