// Stand-in for DSOFile.CustomProperties (DSOFile COM component, not served): the custom properties of an open document.
using System.Collections;
using System.Collections.Generic;

namespace DSOFile
{
    public class CustomProperties : IEnumerable<CustomProperty>
    {
        private readonly List<CustomProperty> items = new List<CustomProperty>();

        public CustomProperty Add(string sPropName, ref object Value)
        {
            var property = new CustomProperty(this) { Name = sPropName, Value = Value };
            this.items.Add(property);
            return property;
        }

        internal void Remove(CustomProperty property)
        {
            this.items.Remove(property);
        }

        internal void Clear()
        {
            this.items.Clear();
        }

        public IEnumerator<CustomProperty> GetEnumerator()
        {
            return ((IEnumerable<CustomProperty>)this.items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
