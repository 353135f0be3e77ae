using System;
using System.Reflection;

namespace netExtensionLib.Localization
{
    /// <summary>
    /// Reads a string of a generated resource class (its static property of that name); an unknown
    /// key gives the key itself.
    /// </summary>
    internal static class LocalizedResource
    {
        public static string Get(string key, Type resourceType)
        {
            var property = resourceType?.GetProperty(key, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return property?.GetValue(null, null) as string ?? key;
        }
    }
}
