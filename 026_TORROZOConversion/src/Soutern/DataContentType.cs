/*
 * Other bytes cast to this type give unnamed values, for which Enum.IsDefined returns false.
 */
namespace TORROZO.Conversion.Soutern
{
    public enum DataContentType : byte
    {
        PRPD = 0x30,
        PRPS = 0x31,
    }
}
