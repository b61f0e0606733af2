/*
 * Lazy sequence filters that skip null or empty strings and yield either upper-case copies or
 * copies with every character except ASCII letters and digits removed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DorteVel
{
    internal static partial class UtilExtensions
    {
        public static IEnumerable<string> Capitalize(this IEnumerable<string> source)
        {
            foreach (string s in source)
            {
                if (string.IsNullOrEmpty(s))
                    continue;

                yield return s.ToUpperInvariant();
            }
        }

        // remove all non-alphanumeric characters
        public static IEnumerable<string> ReduceToAlphaNumerics(this IEnumerable<string> source)
        {
            foreach (string s in source)
            {
                if (string.IsNullOrEmpty(s))
                    continue;

                // An input of only symbols, such as "--", still yields an empty string, because
                // the emptiness check runs before stripping.
                Regex rgx = new Regex("[^a-zA-Z0-9]");

                yield return rgx.Replace(s, "");
            }
        }
    }
}
