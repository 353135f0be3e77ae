// Stand-in for IEC61850.Common.MmsType of the libiec61850 C# wrapper.
namespace IEC61850.Common
{
    public enum MmsType
    {
        ARRAY = 0,
        STRUCTURE = 1,
        BOOLEAN = 2,
        BIT_STRING = 3,
        INTEGER = 4,
        UNSIGNED = 5,
        FLOAT = 6,
        OCTET_STRING = 7,
        VISIBLE_STRING = 8,
        GENERALIZED_TIME = 9,
        BINARY_TIME = 10,
        BCD = 11,
        OBJ_ID = 12,
        STRING = 13,
        UTC_TIME = 14,
        DATA_ACCESS_ERROR = 15
    }
}
