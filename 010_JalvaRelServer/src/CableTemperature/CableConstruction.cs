/*
 * Byte-backed enum naming two cable constructions: Triangle 0, Plane 1.
 */
using JalvaRel.Circuit;
using JalvaRel.Server.Cable;
using JalvaRel.Server.DB;


namespace CableTemperature
{
    public enum CableConstruction : byte
    {
        Triangle = 0,
        Plane = 1
    }
}
