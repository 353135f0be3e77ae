// Stand-in for IEC61850.Common.FunctionalConstraint of the libiec61850 C# wrapper.
namespace IEC61850.Common
{
    public enum FunctionalConstraint
    {
        ST = 0,
        MX = 1,
        SP = 2,
        SV = 3,
        CF = 4,
        DC = 5
    }
}
