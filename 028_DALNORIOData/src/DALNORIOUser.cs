/*
 * Users with role lists, and a collection that holds them and offers lookup by Id. The lookup is
 * built once, on first read and under a lock; after that it does not see users added to or removed
 * from Users, or a newly assigned list.
 */
using System.Collections.Generic;

namespace DALNORIO.Data
{
    public class DALNORIOUser
    {
        public const string ADMIN = "admin";
        public string Id { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }
    public class DALNORIOUserCollection
    {
        readonly object _lock = new object();
        System.Collections.Concurrent.ConcurrentDictionary<string, DALNORIOUser> _userIndex = null;
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Concurrent.ConcurrentDictionary<string, DALNORIOUser> UserIndex
        {
            get
            {
                lock (_lock)
                {
                    if (_userIndex == null)
                    {
                        _userIndex = new System.Collections.Concurrent.ConcurrentDictionary<string, DALNORIOUser>();
                        foreach (var user in Users)
                        {
                            // When Ids repeat, the first user in the list wins.
                            if (!_userIndex.ContainsKey(user.Id))
                            {
                                _userIndex.TryAdd(user.Id, user);
                            }
                        }
                    }
                    return _userIndex;
                }
            }
        }
        public List<DALNORIOUser> Users { get; set; } = new List<DALNORIOUser>();
    }
}
