/*
 * Lists the supported relay output controller boards, each shown through EnumTypeConverter by its
 * display name.
 */
using System.ComponentModel;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Типы контроллеров ДО
    /// </summary>
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum RelayControllerType
    {
        [EnumDisplayName("PCI-1761,BID#0")]
        PCI1761,

        [EnumDisplayName("PISO-P16R16")]
        P16R16
    }
}
