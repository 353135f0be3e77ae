/*
 * Represents a node in a tree of attributes whose children are loaded on demand from
 * DataSourceAdapter, with GetById searching from this node downwards.
 */
namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Атрибут объекта
    /// </summary>
    public sealed class ObjectAttribute : BaseDbObject
    {
        /// <summary>
        /// Создать атрибут
        /// </summary>
        /// <param name="owner">Владеющий атрибут</param>
        public ObjectAttribute(ObjectAttribute owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// Категория атрибута
        /// </summary>
        public ObjectAttribute Owner { get; private set; }

        public DbItemCollection<ObjectAttribute> Children
        {
            get
            {
                // Children are fetched once, on first read, with this node as parent; assigning
                // the property replaces the cache and skips the load.
                if (_children == null)
                {
                    _children = new DbItemCollection<ObjectAttribute>(DataSourceAdapter.Current.GetAttributes(this), false);
                }
                return _children;
            }
            set
            {
                _children = value;
            }
        }

        private DbItemCollection<ObjectAttribute> _children;

        /// <summary>
        /// Искать ObjectAttribute по идентификатору
        /// От текущего узла
        /// </summary>
        /// <param name="id">Идентификатор</param>
        /// <returns>Найденный экземпляр или null</returns>
        public ObjectAttribute GetById(long id)
        {
            // Depth-first search, this node first; every node visited on the way loads its
            // children if they were not loaded yet, so a miss reads the whole subtree.
            if (Id == id)
            {
                return this;
            }
            foreach (var item in Children)
            {
                ObjectAttribute found = item.GetById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
