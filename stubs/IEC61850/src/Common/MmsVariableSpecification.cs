// Stand-in for IEC61850.Common.MmsVariableSpecification of the libiec61850 C# wrapper: the type tree of a variable;
// a structure enumerates its children.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IEC61850.Common
{
    public class MmsVariableSpecification : IEnumerable<MmsVariableSpecification>
    {
        private readonly string _name;
        private readonly MmsType _type;
        private readonly List<MmsVariableSpecification> _children = new List<MmsVariableSpecification>();

        internal MmsVariableSpecification(string name, MmsType type)
        {
            _name = name;
            _type = type;
        }

        public string GetName()
        {
            return _name;
        }

        public new MmsType GetType()
        {
            return _type;
        }

        public MmsVariableSpecification GetChildByName(string name)
        {
            return _children.FirstOrDefault(c => c._name == name);
        }

        /// <summary>Adds the leaf at a dotted path below this node, making the structures on the way.</summary>
        internal void AddLeaf(string[] path, int index, MmsType type)
        {
            var child = GetChildByName(path[index]);
            if (child == null)
            {
                child = new MmsVariableSpecification(path[index], index == path.Length - 1 ? type : MmsType.STRUCTURE);
                _children.Add(child);
            }
            if (index < path.Length - 1)
            {
                child.AddLeaf(path, index + 1, type);
            }
        }

        public IEnumerator<MmsVariableSpecification> GetEnumerator()
        {
            return _children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
