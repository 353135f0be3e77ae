
/*
 * Defines the two sources an item relation may come from.
 */
using netExtensionLib;

namespace JalvaRel.CommonObjects
{
    public enum ItemRelationSource { Device, DefaulfsOnly, }
}
