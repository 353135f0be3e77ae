/*
 * Turns the two-character escape texts backslash-n, backslash-r and backslash-t inside a string
 * into real newline, carriage-return and tab characters. Each pair is applied in turn with
 * string.Replace, and each pass works on the previous pass's result.
 */
using System;
using System.Collections.Generic;

namespace Jalvarel.Expert.Kernel
{
    internal static class CharReplacer
    {
        private static readonly KeyValuePair<string, string>[] replacement =
        {
            new KeyValuePair<string, string>("\\n", "\n"),
            new KeyValuePair<string, string>("\\r", "\r"),
            new KeyValuePair<string, string>("\\t", "\t")
        };

        public static string ReplaceCharacters(this string text)
        {
            var result = text;
            foreach (var pair in replacement)
            {
                result = result.Replace(pair.Key, pair.Value);
            }
            return result;
        }
    }
}
