// Stand-in for TGA.Communication.OilType: the gases dissolved in oil that the TGA-7 measures, and their sum.
namespace TGA.Communication
{
    public enum OilType
    {
        H2 = 0,
        CH4 = 1,
        C2H2 = 2,
        C2H4 = 3,
        C2H6 = 4,
        CO = 5,
        CO2 = 6,
        Total = 7
    }
}
