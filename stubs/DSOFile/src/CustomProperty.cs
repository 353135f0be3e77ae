// Stand-in for DSOFile.CustomProperty (DSOFile COM component, not served): one named custom document property.
namespace DSOFile
{
    public class CustomProperty
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
