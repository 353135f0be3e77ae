/*
 * Declares group kinds numbered from 1, so the default 0 names none.
 */
namespace JalvaRel.CommonObjects
{
    public enum GroupType
    {
        Diadnostic = 1,
        Archive = 2,
        Current = 3,
        Setup = 4,
        Monitoring = 5,
        MonitoringCurrent = 6
    }
}
