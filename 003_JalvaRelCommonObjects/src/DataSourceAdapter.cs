/*
 * Holds the process-wide data source adapter. Every non-null adapter is wrapped on assignment, so
 * Current returns a wrapper and never the assigned instance itself.
 */
using System.Collections.Concurrent;
using JalvaRel.CommonObjects.Database;

namespace JalvaRel.CommonObjects
{
    public static class DataSourceAdapter
    {
        private static IDataSourceAdapter current;
        public static IDataSourceAdapter Current { get => current; 
            set {
                // Assigning null is ignored, and the previous adapter stays in place.
                if (value != null)
                {
                    current = value is IAdapterConnection ? new DataAdapterConnectionCacheWrapper(value) : new DataAdapterCacheWrapper(value);
                }
            }
        }
    }
}
