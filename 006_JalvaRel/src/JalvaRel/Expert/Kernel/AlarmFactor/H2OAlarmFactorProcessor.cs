/*
 * Alarm-factor processor for subsystem 107 with order 2. Its key is spelled H20, with a zero, to
 * match HVTFinalProcessor's AvailableInput, and processing is inherited.
 */
namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    class H2OAlarmFactorProcessor : BaseAlatmFactorProcessor
    {
        #region BaseAlatmFactorProcessor

        public override string Key
        {
            get { return "H20"; }
        }

        public override int Oder
        {
            get { return 2; }
        }

        public override bool CanBeUsedForSubsystem(long subsystemId)
        {
            return subsystemId == 107;
        }
        #endregion
    }
}
