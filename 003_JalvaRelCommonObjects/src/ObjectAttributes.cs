/*
 * Offers id lookup across a set of attribute trees, plus a root attribute collection that is built
 * once, when the class is first initialised.
 */
using System.Collections.Generic;

namespace JalvaRel.CommonObjects
{
    public static class ObjectAttributes
    {
        /// <summary>
        /// Найти ObjectAttroibute по идентификатору
        /// </summary>
        /// <param name="source">Коллекция (список)</param>
        /// <param name="id">Идентификатор</param>
        /// <returns>Найденный экземпляр или null</returns>
        public static ObjectAttribute GetById(this IEnumerable<ObjectAttribute> source, long id)
        {
            // A null source gives null; trees are searched in order and the first match wins.
            if (source != null)
            {
                foreach (var item in source)
                {
                    ObjectAttribute found = item.GetById(id);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        public static DbItemCollection<ObjectAttribute> RootAttrebutes => rootAttrebutes;

        private static IEnumerable<ObjectAttribute> GetRoot()
        {
            // A failure of the data source is turned into null, so type initialisation itself does
            // not fail on it.
            try
            {
                return DataSourceAdapter.Current.GetAttributes(null);
            }
            catch
            {
                return null;
            }
        }

        static readonly DbItemCollection<ObjectAttribute> rootAttrebutes = new DbItemCollection<ObjectAttribute>(GetRoot(), false, null);
    }
}
