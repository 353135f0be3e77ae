/*
 * A named list of parameter ids with UI state for check selection and expansion; the constructor
 * copies the passed ids, and the Id list can be edited in place.
 */
using System.Collections.Generic;

namespace Privilix.Portable.DataModel
{
    public sealed class NamedParameterGroup
    {
        private readonly List<ushort> _id = new List<ushort>();

        public NamedParameterGroup(string name, params ushort[] id)
        {
            Name = name;
            // Calling with no ids gives an empty list; an explicit null array makes AddRange
            // throw.
            _id.AddRange(id);
        }

        public bool CheckSelected { get; set; }

        public bool IsExpanded { get; set; }

        public List<ushort> Id
        {
            get { return _id; }
        }

        public string Name { get; set; }
    }
}
