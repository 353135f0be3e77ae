/*
 * Pairs a variable report list with a device key, both fixed at construction.
 */
namespace JalvaRel.Reporting
{
    public class StandAloneResult
    {
        public StandAloneResult(VariableReportList result, uint deviceKey)
        {
            this.Result = result;
            DeviceKey = deviceKey;
        }

        public VariableReportList Result { get; private set; }
        public uint DeviceKey { get; private set; }
    }
}
