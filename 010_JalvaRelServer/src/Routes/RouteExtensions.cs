/*
 * Reports whether text contains "ERROR" in any letter case; null text throws.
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
