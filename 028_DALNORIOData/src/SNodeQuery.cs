/*
 * Describes an action on nodes, defaulting to Update, with user, id, type, payload node and
 * option. GetNodes flattens the payload lazily: it yields nothing for a null payload, the direct
 * children of a container, and otherwise the payload itself.
 */
using System.Collections.Generic;

namespace DALNORIO.Data
{
    public class SNodeQuery
    {
        public QueryAction Action { get; set; } = QueryAction.Update;

        public string User { get; set; }

        public string Id { get; set; }

        public SNodeType Type { get; set; }

        public SNode Data { get; set; }

        public SNodeQueryOption Option { get; set; }

        public IEnumerable<SNode> GetNodes()
        {
            if (Data == null)
            {
                yield break;
            }
            else
            if (Data.Type == SNodeType.Container)
            {
                foreach (var item in Data.Nodes)
                {
                    yield return item;
                }
            }
            else
            {
                yield return Data;
            }
        }
    }
}
