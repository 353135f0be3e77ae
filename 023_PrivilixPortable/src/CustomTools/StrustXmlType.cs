/*
 * Three structure kinds, Substation, Equipment and Point, numbered 0 to 2.
 */
namespace Privilix.Portable.CustomTools
{
    public enum StrustXmlType
    {
        Substation,
        Equipment,
        Point
    }
}
