/*
 * Relay controller boards, each shown by its EnumDisplayName through EnumTypeConverter.
 */
using System.ComponentModel;

namespace JalvaRel.Server.DB
{
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum RelayControllerType
    {
        [EnumDisplayName("PCI-1761,BID#0")]
        PCI1761,
        [EnumDisplayName("PISO-P16R16")]
        P16R16
    }

}
