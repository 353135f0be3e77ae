// Stand-in for DSOFile.CustomProperty (DSOFile COM component, not served): one named custom document property.
namespace DSOFile
{
    public class CustomProperty
    {
        private readonly CustomProperties owner;

        internal CustomProperty(CustomProperties owner)
        {
            this.owner = owner;
        }

        public string Name { get; set; }

        public object Value { get; set; }

        public void Remove()
        {
            this.owner.Remove(this);
        }
    }
}
