using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrevel.Core.Extensions;

public static class Extensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    /// <summary> True when the text contains any of the values. </summary>
    public static bool ContainsAny(this string value, IEnumerable<string> values) => values.Any(value.Contains);

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (T item in items)
        {
            action(item);
        }
    }
}
