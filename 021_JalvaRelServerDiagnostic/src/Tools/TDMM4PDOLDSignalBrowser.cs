/*
 * Loads settings as well, takes pulses from types 1 and 4, looks for matrix data under type -1,
 * and has location off.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
        public class TDMM4PDOLDSignalBrowser : BasePDProwserPlugin
    {

        public override bool IsLocationEnabled => false;
        public override bool SetupNeeded => true;
        public override int MatrixBlock => -1;
        public override int OldPulseBlock => 4;
        public override string DeviceType => "TDMM4PD";
    }
}
