/*
 * Lists the scopes a query can be limited to, or all.
 */
using System.Collections.Concurrent;


namespace JalvaRel.CommonObjects
{
    public enum QueryOption { All, ByItem, ByGroup, ByDevice, ByObject, }
}
