/*
 * Small extension methods for type checks, dictionary lookups, membership tests, case-insensitive
 * comparison and turning spaced names into PascalCase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class Helpers
    {
        public static bool ImplementsInterface<T>(this Type type)
        {
            // False for T itself, so only types that derive from or implement T count.
            return typeof(T).IsAssignableFrom(type) && type != typeof(T);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        public static bool EqualsIgnoringCase(this string value, string other)
        {
            // Ordinal comparison ignoring case: two nulls are equal, null and any string are not.
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the words of a name, each starting upper case: "environment id" gives
        /// "EnvironmentId".
        /// </summary>
        public static string ToPascalCase(this string value)
        {
            // Only each part's first letter is raised; the rest keep their casing and empty parts
            // vanish, so "my__ID" gives "MyID".
            return string.Concat(value
                .Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }
    }
}
