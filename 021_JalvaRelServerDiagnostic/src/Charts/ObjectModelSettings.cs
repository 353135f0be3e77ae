/*
 * Holds an enabled flag and a PDSensorPack that starts as a new, non-null instance.
 */
using JalvaRel.Data.Processing;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public class ObjectModelSettings
    {
        public bool IsEnabled { get; set; }

        public PDSensorPack Pack { get; set; } = new PDSensorPack();
    }
}
