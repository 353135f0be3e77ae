// Stand-in for TGA.Communication.OilData: the concentration (ppm) of one gas.
namespace TGA.Communication
{
    public class OilData
    {
        public OilType Type { get; set; }

        public double Concentration { get; set; }
    }
}
