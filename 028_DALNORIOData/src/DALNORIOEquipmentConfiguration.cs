/*
 * Holds the tree of City, Sub, Eq and Dev nodes with the user list, and keeps one Id-to-node
 * dictionary per indexed type so lookups need not walk the tree. RebuildIndex restores Parent
 * links and refills those dictionaries from Nodes. Update finds its targets through them to
 * insert, edit or remove nodes. QueryBy reads through them and returns childless copies filtered
 * by the caller's roles. Update changes neither the dictionaries nor Parent links, so after the
 * tree is loaded or edited they match it only once RebuildIndex runs again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DALNORIO.Data
{
    public class DALNORIOEquipmentConfiguration
    {
        /// <summary>
        /// The indexes are XmlIgnore, so they exist only in memory and are empty after
        /// deserialization until RebuildIndex fills them.
        /// </summary>
        [XmlIgnore]
        public ConcurrentDictionary<string, SNode> IndexCity { get; } = new ConcurrentDictionary<string, SNode>();
        [XmlIgnore]
        public ConcurrentDictionary<string, SNode> IndexSub { get; } = new ConcurrentDictionary<string, SNode>();
        [XmlIgnore]
        public ConcurrentDictionary<string, SNode> IndexEq { get; } = new ConcurrentDictionary<string, SNode>();
        [XmlIgnore]
        public ConcurrentDictionary<string, SNode> IndexDevice { get; } = new ConcurrentDictionary<string, SNode>();

        public DALNORIOUserCollection Users { get; set; } = new DALNORIOUserCollection();
        public List<SNode> Nodes { get; set; } = new List<SNode>();

        /// <summary>
        /// Walks every node depth first and files it in the dictionary for its type; Container has
        /// no case and is never indexed. A failure on one node goes to exceprionHandler, or is
        /// dropped when the handler is null, and the walk continues with the next node.
        /// </summary>
        public void RebuildIndex(Action<Exception> exceprionHandler)
        {
            foreach (var item in Nodes)
            {
                // Passing null at each root makes SetParent relink every descendant to its direct
                // parent, which IsPermittedUp, the cleanup below and Update's sibling checks rely
                // on.
                item.SetParent(null);
            }
            // Clearing first drops entries for nodes that were removed or renamed since the last
            // rebuild.
            IndexCity.Clear();
            IndexSub.Clear();
            IndexEq.Clear();
            IndexDevice.Clear();
            if (Nodes != null)
            {
                // Nodes with an empty Id are only collected here, because removing them during the
                // loop would change a list that GetAllNodes is still enumerating and throw
                // InvalidOperationException.
                var badNodes = new List<SNode>();
                foreach (var node in Nodes.SelectMany(n => n.GetAllNodes()))
                {
                    try
                    {
                        if (string.IsNullOrEmpty(node.Id))
                        {
                            badNodes.Add(node);
                            // Thrown only so that the handler hears of it; the catch below takes
                            // it and the walk goes on.
                            throw new Exception($"Node is NULL, parent id: {node.Parent?.Id}");
                        }
                        switch (node.Type)
                        {
                            case SNodeType.City:
                                // When Ids repeat within one type, the first node met in
                                // depth-first order stays indexed and later ones are skipped
                                // without notice.
                                if (!IndexCity.ContainsKey(node.Id))
                                {
                                    IndexCity.TryAdd(node.Id, node);
                                }
                                break;
                            case SNodeType.Sub:
                                if (!IndexSub.ContainsKey(node.Id))
                                {
                                    IndexSub.TryAdd(node.Id, node);
                                }
                                break;
                            case SNodeType.Eq:
                                if (!IndexEq.ContainsKey(node.Id))
                                {
                                    IndexEq.TryAdd(node.Id, node);
                                }
                                break;
                            case SNodeType.Dev:
                                if (!IndexDevice.ContainsKey(node.Id))
                                {
                                    IndexDevice.TryAdd(node.Id, node);
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        exceprionHandler?.Invoke(ex);
                    }
                }
                if (badNodes.Count > 0)
                {
                    CleanupEmpryIdNodes(badNodes);
                }
            }
        }

        /// <summary>
        /// Detaches each node from its parent's child list, or from the root list when it has no
        /// parent; the Parent links set at the start of RebuildIndex decide which.
        /// </summary>
        void CleanupEmpryIdNodes(List<SNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.Parent != null)
                {
                    node.Parent.Nodes.Remove(node);
                }
                else
                {
                    Nodes.Remove(node);
                }
            }
        }

        /// <summary>
        /// Throws when a sibling already has the id, which keeps Ids unique within one level;
        /// Update lets the exception reach its caller.
        /// </summary>
        void CheckIdOnLevel(string id, List<SNode> sameLevel)
        {
            if (sameLevel.Any(i => i.Id == id))
            {
                throw new Exception("Invalid ID!");
            }
        }

        /// <summary>
        /// Applies one insert, edit or remove. query.Id names the node to act on, or its parent for
        /// inserts, and query.Data carries the new values. An Id that is missing from the matching
        /// index does nothing, and any action other than Insert or Remove is treated as an edit.
        /// </summary>
        public void Update(SNodeQuery query)
        {
            if (query == null) return;

            // Container insert: query.Id names an Eq node, and each node from query.GetNodes() is
            // merged into that node's children by Id.
            if (query.Type == SNodeType.Container && query.Action == QueryAction.Insert)
            {
                foreach (var n in query.GetNodes())
                {
                    // If query.Id is not an indexed Eq, every node of the batch is skipped.
                    if (IndexEq.TryGetValue(query.Id, out SNode d))
                    {
                        var eqNode = d.Nodes.FirstOrDefault(i => i.Id == n.Id);
                        if (eqNode == null)
                        {
                            d.Nodes.Add(n);
                        }
                        else
                        {
                            // An existing child with the same Id keeps its object and its
                            // children; only these fields are overwritten, and of its Connection
                            // only Port and Host.
                            eqNode.Name = n.Name;
                            eqNode.Group = n.Group;
                            eqNode.Connection.Port = n.Connection.Port;
                            eqNode.Connection.Host = n.Connection.Host;
                            eqNode.Protocol = n.Protocol;
                            eqNode.Roles = n.Roles;
                            eqNode.IsEnabled = n.IsEnabled;
                        }
                    }
                }
            }
            // A Container insert also reaches this branch, but the switch has no Container case,
            // so nothing more happens.
            if (query.Action == QueryAction.Insert)
            {
                switch (query.Type)
                {
                    case SNodeType.City:
                        // City nodes sit at the top level, so uniqueness is checked against the
                        // root list.
                        CheckIdOnLevel(query.Data.Id, Nodes);
                        Nodes.Add(query.Data);
                        break;
                    case SNodeType.Sub:
                        // For Sub, Eq and Dev, query.Id is the parent's Id: for example, inserting
                        // an Eq under Sub "S1" looks up IndexSub["S1"] and appends to its
                        // children.
                        if (IndexCity.TryGetValue(query.Id, out SNode citySub))
                        {
                            CheckIdOnLevel(query.Data.Id, citySub.Nodes);
                            citySub.Nodes.Add(query.Data);
                        }
                        break;
                    case SNodeType.Eq:
                        if (IndexSub.TryGetValue(query.Id, out SNode subEq))
                        {
                            CheckIdOnLevel(query.Data.Id, subEq.Nodes);
                            subEq.Nodes.Add(query.Data);
                        }
                        break;
                    case SNodeType.Dev:
                        if (IndexEq.TryGetValue(query.Id, out SNode eqDev))
                        {
                            CheckIdOnLevel(query.Data.Id, eqDev.Nodes);
                            eqDev.Nodes.Add(query.Data);
                        }
                        break;
                }
            }
            else
            {
                switch (query.Type)
                {
                    case SNodeType.City:
                        if (IndexCity.TryGetValue(query.Id, out SNode city))
                        {
                            if (query.Action == QueryAction.Remove)
                            {
                                // The node leaves its parent's list or the root list, but its
                                // index entry stays until the next RebuildIndex.
                                var cityLevel = city.Parent == null ? Nodes : city.Parent.Nodes;
                                cityLevel?.Remove(city);
                            }
                            else
                            {
                                // The sibling check runs only when the Id changes, so saving a
                                // node under its own Id does not collide with itself.
                                if (query.Data.Id != query.Id)
                                {
                                    CheckIdOnLevel(query.Data.Id, Nodes);
                                }
                                // SNode.Update copies the fields but keeps the existing children.
                                city.Update(query.Data);
                            }
                        }
                        break;
                    case SNodeType.Sub:
                        if (IndexSub.TryGetValue(query.Id, out SNode sub))
                        {
                            if (query.Action == QueryAction.Remove)
                            {
                                var subLevel = sub.Parent == null ? Nodes : sub.Parent.Nodes;
                                subLevel?.Remove(sub);
                            }
                            else
                            {
                                if (query.Data.Id != query.Id)
                                {
                                    CheckIdOnLevel(query.Data.Id, sub.Parent.Nodes);
                                }
                                sub.Update(query.Data);
                            }
                        }
                        break;
                    case SNodeType.Eq:
                        if (IndexEq.TryGetValue(query.Id, out SNode eq))
                        {
                            if (query.Action == QueryAction.Remove)
                            {
                                if (eq != null)
                                    eq.Parent?.Nodes?.Remove(eq);
                            }
                            else
                            {
                                if (query.Data.Id != query.Id)
                                {
                                    CheckIdOnLevel(query.Data.Id, eq.Parent.Nodes);
                                }
                                eq.Update(query.Data);
                            }
                        }
                        break;
                    case SNodeType.Dev:
                        if (IndexDevice.TryGetValue(query.Id, out SNode dev))
                        {
                            if (query.Action == QueryAction.Remove)
                            {
                                dev.Parent?.Nodes?.Remove(dev);
                            }
                            else
                            {
                                if (query.Data.Id != query.Id)
                                {
                                    CheckIdOnLevel(query.Data.Id, dev.Parent.Nodes);
                                }
                                dev.Update(query.Data);
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Returns a transport copy of the requested node or its children, filtered by the user's
        /// roles, or null when nothing is found.
        /// </summary>
        public SNode QueryBy(SNodeQuery query)
        {
            try
            {
                DALNORIOUser user = null;
                // If the name is empty or not in the index, user stays null, and a null user
                // passes every permission check.
                if (!string.IsNullOrEmpty(query.User) && Users != null)
                {
                    Users.UserIndex.TryGetValue(query.User, out user);
                }
                // A non-empty Id selects one node; an empty Id goes to the else branch and returns
                // all permitted top-level nodes.
                if (query != null && !string.IsNullOrEmpty(query.Id))
                {
                    switch (query.Type)
                    {
                        case SNodeType.City:
                            if (IndexCity.TryGetValue(query.Id, out SNode city))
                            {
                                // Direct returns a childless copy of the node itself; any other
                                // option returns a Container holding childless copies of its
                                // permitted children. A Dev is always returned directly.
                                if (query.Option == SNodeQueryOption.Direct)
                                {
                                    return SNode.TransportFrom(city, user);
                                }
                                else
                                {
                                    return SNode.TransportFrom(city.Nodes, user);
                                }
                            }
                            break;
                        case SNodeType.Sub:
                            if (IndexSub.TryGetValue(query.Id, out SNode sub))
                            {
                                if (query.Option == SNodeQueryOption.Direct)
                                {
                                    return SNode.TransportFrom(sub, user);
                                }
                                else
                                {
                                    return SNode.TransportFrom(sub.Nodes, user);
                                }
                            }
                            break;
                        case SNodeType.Eq:
                            if (IndexEq.TryGetValue(query.Id, out SNode eq))
                            {
                                if (query.Option == SNodeQueryOption.Direct)
                                {
                                    return SNode.TransportFrom(eq, user);
                                }
                                else
                                {
                                    return SNode.TransportFrom(eq.Nodes, user);
                                }
                            }
                            break;
                        case SNodeType.Dev:
                            if (IndexDevice.TryGetValue(query.Id, out SNode dev))
                            {
                                return SNode.TransportFrom(dev, user);
                            }
                            break;
                    }
                    // Reached when the Id is not in the index or the type has no index, such as
                    // Container.
                    return null;
                }
                else
                {
                    return SNode.TransportFrom(Nodes, user);
                }
            }
            catch
            {
                // Any exception, including the one a null query raises when query.User is read,
                // ends here as null.
                return null;
            }
        }
    }
}
