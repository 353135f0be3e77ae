/*
 * Byte-sized units for named parameters, numbered 0 (None) to 16 (Ampers) in declared order, so
 * reordering them changes their numbers.
 */
namespace Privilix.Portable.DataModel
{
    public enum NamedParameterUnit: byte
    {
        None,
        Power,
        Energy,
        Percent,
        Celsius,
        TrendYear,
        Volts,
        Nanoculons,
        dBm,
        Degree,
        Miliamps,
        PercentDegree,
        DegreeYear,
        TimesYear,
        pF,
        Hz,
        Ampers
    }
}
