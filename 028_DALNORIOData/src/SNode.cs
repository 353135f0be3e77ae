/*
 * A node of the tree, with its fields, children and Parent link, plus role checks and helpers that
 * copy nodes for transport. A user may see a node when the node or any ancestor (IsPermittedUp),
 * or any descendant (IsPermittedDown), shares one of the user's roles. TransportFrom applies that
 * check and returns childless copies. The node's Link can also hold a base64 key/value container,
 * which is read and written under a lock on the node. Parent is not serialized and is set through
 * SetParent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using JalvaRel.Data.Xml;

namespace DALNORIO.Data
{
    public class SNode : IStringId
    {
        /// <summary>
        /// Returns null when the user may not see the node; a null user sees every node.
        /// </summary>
        public static SNode TransportFrom(SNode node, DALNORIOUser user = null)
        {
            if (node.IsPermitted(user))
            {
                return node.WithoutChildren();
            }
            return null;
        }
        /// <summary>
        /// Example: a user with roles {"ops"} and a Sub with Roles ["ops"]. Its City passes through
        /// Down, its Eq and Dev nodes pass through Up, and a sibling Sub with no matching role
        /// above or below fails.
        /// </summary>
        public bool IsPermitted(DALNORIOUser user)
        {
            return IsPermittedUp(user) || IsPermittedDown(user);
        }
        /// <summary>
        /// Always returns a Container root, which is empty when no node passes; the copies get no
        /// Parent.
        /// </summary>
        public static SNode TransportFrom(IEnumerable<SNode> nodes, DALNORIOUser user = null)
        {
            var root = new SNode()
            {
                Type = SNodeType.Container
            };
            root.Nodes.AddRange(nodes.Where(n => n.IsPermitted(user)).Select(n => n.WithoutChildren()));
            return root;
        }
        /// <summary>
        /// Recurses into the children until some node's roles meet the user's; null Roles only
        /// skips this node's own check. A leaf without a matching role returns false.
        /// </summary>
        public bool IsPermittedDown(DALNORIOUser user)
        {
            if (user == null)
            {
                return true;
            }
            else
            {
                bool ok = false;
                if (Roles != null)
                {
                    if (user.Roles.Intersect(Roles).Any())
                    {
                        ok = true;
                    }
                    else
                    {
                        foreach (var item in Nodes)
                        {
                            if (item.IsPermittedDown(user))
                            {
                                ok = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var item in Nodes)
                    {
                        if (item.IsPermittedDown(user))
                        {
                            ok = true;
                            break;
                        }
                    }
                }
                return ok;
            }
        }
        /// <summary>
        /// Climbs the Parent links, so it depends on Parent having been set; a root without a
        /// matching role returns false.
        /// </summary>
        public bool IsPermittedUp(DALNORIOUser user)
        {
            if (user == null)
            {
                return true;
            }
            else
            {
                bool ok = false;
                if (Roles != null)
                {
                    if (user.Roles.Intersect(Roles).Any())
                    {
                        ok = true;
                    }
                    else if (Parent != null && Parent.IsPermittedUp(user))
                    {
                        ok = true;
                    }
                }
                else
                {
                    if (Parent != null && Parent.IsPermittedUp(user))
                    {
                        ok = true;
                    }
                }
                return ok;
            }
        }
        /// <summary>
        /// Copies every field except Nodes and Parent, so the children stay; Connection, Link and
        /// Roles become references shared with other. A null other changes nothing.
        /// </summary>
        public void Update(SNode other)
        {
            if (other != null)
            {
                Id = other.Id;
                Type = other.Type;
                Name = other.Name;
                Group = other.Group;
                Desc = other.Desc;
                Connection = other.Connection;
                Protocol = other.Protocol;
                Link = other.Link;
                Roles = other.Roles;
                IsEnabled = other.IsEnabled;
            }
        }
        /// <summary>
        /// Connection is deep-copied through a serialize-and-parse round trip, so edits to the copy
        /// leave this node alone; a null Connection gives null at both steps. Link and Roles stay
        /// shared, and Nodes starts as a new empty list.
        /// </summary>
        public SNode WithoutChildren()
        {
            return new SNode()
            {
                Id = Id,
                Group = Group,
                Type = Type,
                Name = Name,
                Desc = Desc,
                Connection = Connection.AsByteArrayUTF8().ParseAs<DALNORIOConnection>(),
                Protocol = Protocol,
                Link = Link,
                Roles = Roles,
                IsEnabled = IsEnabled,
            };
        }
        public List<string> Roles { get; set; }
        public string Id { get; set; }
        [XmlIgnore]
        public int SensorGroupId { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public SLink Link { get; set; }
        [XmlAttribute("Group")]
        public string Group { get; set; }
        /// <summary>
        /// Display text: Name, or Id when Name is null or empty.
        /// </summary>
        [XmlIgnore]
        public string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    return Name;
                }
                else
                {
                    return Id;
                }
            }
        }
        /// <summary>
        /// Empty when Name equals Id: for example, Id "A1" with Name "A1" gives "", while Name
        /// "Pump" gives "Pump".
        /// </summary>
        [XmlIgnore]
        public string EmptyOrName
        {
            get
            {
                if (Name != Id)
                {
                    return Name;
                }
                return string.Empty;
            }
        }
        [XmlAttribute("enabled")]
        public bool IsEnabled { get; set; } = true;
        [XmlIgnore]
        public SNode Parent { get; set; }
        /// <summary>
        /// Lazy depth-first pre-order walk: this node first, then each child's subtree in list
        /// order. Changing a Nodes list during the walk throws, which is why RebuildIndex removes
        /// nodes only after it.
        /// </summary>
        public IEnumerable<SNode> GetAllNodes()
        {
            yield return this;
            if (Nodes != null)
            {
                foreach (var node in Nodes.SelectMany(s => s.GetAllNodes()))
                {
                    yield return node;
                }
            }
        }
        /// <summary>
        /// Sets this node's Parent and points every descendant at its direct parent; RebuildIndex
        /// calls it with null on each root.
        /// </summary>
        public void SetParent(SNode parent)
        {
            Parent = parent;
            if (Nodes != null)
            {
                foreach (var node in Nodes)
                {
                    node.SetParent(this);
                }
            }
        }
        /// <summary>
        /// True only for the two protocols listed.
        /// </summary>
        [XmlIgnore]
        public bool HasDatasets 
            => Protocol == SProtocol.DiscrepancyXY || Protocol == SProtocol.SSBT;
        public DALNORIOConnection Connection { get; set; }
        /// <summary>
        /// Runs the locked read on a thread-pool thread.
        /// </summary>
        public async Task<SPDSCV> GetLinkContentAsKVCAsync(string key)
        {
            return await Task.Run(() =>
            {
                return GetLinkContentAsKVC(key);
            });
        }
        /// <summary>
        /// Returns the first entry whose Key matches. It returns null when Link is not a .kvc link,
        /// the key is absent or decoding fails. lock(this) keeps this read from overlapping
        /// SetLinkContentAsKVC while that method replaces Link.
        /// </summary>
        public SPDSCV GetLinkContentAsKVC(string key)
        {
            lock (this)
            {
                try
                {
                    if (Link == null || Link.Ext != DALNORIOKvc.EXT)
                    {
                        return null;
                    }
                    else
                    {
                        return DALNORIOKvc.Parse(Link.Source).Items.Where(i => i.Key == key).FirstOrDefault();
                    }
                }
                catch
                {
                    return null;
                }
            }
        }
        public async Task SetLinkContentAsKVCAsync(string key, byte[] data)
        {
            await Task.Run(() =>
            {
                SetLinkContentAsKVC(key, data);
            });
        }
        /// <summary>
        /// Updates or adds the entry for key, stamps it with local time and rewrites Link as a
        /// Base64 .kvc link. A Link of any other kind is replaced by a new container that holds
        /// only this entry.
        /// </summary>
        public void SetLinkContentAsKVC(string key, byte[] data)
        {
            lock (this)
            {
                try
                {
                    DALNORIOKvc ks = null;
                    if (Link == null || Link.Ext != DALNORIOKvc.EXT)
                    {
                        ks = new DALNORIOKvc();
                    }
                    else
                    {
                        ks = DALNORIOKvc.Parse(Link.Source);
                    }
                    SPDSCV k = ks?.Items?.Where(i => i.Key == key)?.FirstOrDefault();
                    if (k == null)
                    {
                        k = new SPDSCV()
                        {
                            Key = key
                        };
                        ks.Items.Add(k);
                    }
                    k.Value = data;
                    k.UpdateTime = System.DateTime.Now;
                    // Link is assigned last, so if parsing or encoding throws, the empty catch
                    // leaves the old Link in place.
                    Link = new SLink()
                    {
                        Ext = DALNORIOKvc.EXT,
                        Source = ks.ToBase64(),
                        SourceType = SLinkSource.Base64
                    };
                }
                catch { }
            }
        }
        /// <summary>
        /// For example, a Dev named Sensor 1 prints "Dev: Sensor 1".
        /// </summary>
        public override string ToString()
        {
            return $"{Type}: {Title}";
        }
        public List<SNode> Nodes { get; set; } = new List<SNode>();
        public SNodeType Type { get; set; } = SNodeType.Container;
        public SProtocol Protocol { get; set; } = SProtocol.Other;
    }
}
