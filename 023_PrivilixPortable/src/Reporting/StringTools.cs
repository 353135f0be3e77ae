/*
 * Turns the literal two-character sequences \n, \r and \t in a string into real newline, carriage
 * return and tab characters.
 */
using System;

namespace Privilix.Portable.Reporting
{
    static class StringTools
    {
        public static string SCharReplace(this string text)
        {
            return text.Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t");
        }
    }
}
