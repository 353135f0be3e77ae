/*
 * Adds a string extension that reports whether the text contains "error" in any letter case,
 * because it upper-cases the text before searching.
 */
using System;
using System.Linq;

namespace JalvaRel.Server.Routes
{
    static class RouteExtensions
    {
        public static bool IsError(this string text)
        {
            return text.ToUpperInvariant().Contains("ERROR");
        }
    }
}
