/*
 * Alarm-factor processor for subsystem 7, keyed OIL with order 1. The key matches an entry of
 * HVTFinalProcessor's AvailableInput, and processing is inherited from the base class.
 */
namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    class OilAlarmFactorProcessor : BaseAlatmFactorProcessor
    {
        #region BaseAlatmFactorProcessor

        public override string Key
        {
            get { return "OIL"; }
        }

        public override int Oder
        {
            get { return 1; }
        }

        public override bool CanBeUsedForSubsystem(long subsystemId)
        {
            return subsystemId == 7;
        }
        #endregion
    }
}
