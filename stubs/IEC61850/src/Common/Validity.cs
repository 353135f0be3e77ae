// Stand-in for IEC61850.Common.Validity of the libiec61850 C# wrapper.
namespace IEC61850.Common
{
    public enum Validity
    {
        GOOD = 0,
        RESERVED = 1,
        INVALID = 2,
        QUESTIONABLE = 3
    }
}
