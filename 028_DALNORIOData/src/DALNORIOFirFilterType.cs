/*
 * Kind of FIR filter: None, or one of four response shapes.
 */
namespace DALNORIO.Data
{
    public enum DALNORIOFirFilterType
    {
        None = 0,
        LowPass = 1,
        HighPass = 2,
        BandPass = 3,
        BandStop = 4,
    }
}
