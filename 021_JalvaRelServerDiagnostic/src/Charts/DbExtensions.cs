/*
 * Extension lookups over device attribute collections, matched by integer id. Callers can test
 * whether an attribute exists and read its string value.
 */
using JalvaRel.CommonObjects;
using System.Linq;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public static class DbExtensions
    {
        public static bool ContainsKey(this DbItemCollection<CommonObjects.DeviceAttribute> items, int key)
        {
            return items.Any(a => a.Id == key);
        }

        public static string GetAttribute(this DbItemCollection<CommonObjects.DeviceAttribute> items, int key)
        {
            // When several items share the id, only the first in enumeration order is used.
            var first = items.FirstOrDefault(i => i.Id == key);
            if (first != null)
            {
                return first.Value;
            }
            // A missing attribute and an attribute with an empty value both yield an empty string,
            // so callers cannot tell them apart here.
            return string.Empty;
        }
    }
}
