/*
 * Reads an AR700's charge state and reading over Modbus and turns them into a DeviceComplexInfo.
 * The one-argument GetBatteryInfo opens a Modbus master and hands it to the two-argument overload,
 * which checks the device type and reads holding registers 0 and 1. Register 0 is the charge state
 * and register 1 is copied into Value. Any exception in the one-argument path yields an empty
 * DeviceComplexInfo.
 */
using Privilix.Portable.Battery;
using Modbus.Device;
using Modbus.Extensions.Enron;
using Modbus.Message;
using Modbus.Utility;
using JalvaRel.IO;


namespace Privilix.Portable.Battery
{
    public class AR700BatteryInfo : IDeviceComplexInfo
    {
        /// <summary>
        /// Numeric codes the device reports in register 0; only the first two are tested below.
        /// </summary>
        private enum TChargeStates : ushort
        {
            NTCFault_ChargeState = 0,
            NormalCharging_ChargeState = 1,
            BadBattery_ChargeState = 2,
            NotCharging_ChargeState = 3,
            Charged100_ChargeState = 4,
        }

        public string DeviceType
        {
            get { return "AR700"; }
        }

        public SateliteInfo GetSateliteInfo(IDeviceConnection connection) { return null; }

        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type)
        {
            try
            {
                using (var master = type.ValdConnection.CreateModbusMaster())
                {
                    return this.GetBatteryInfo(type, master);
                }
            }
            catch
            {
                // Any failure, including when the master cannot be created, gives an empty result
                // instead of an exception.
                return new DeviceComplexInfo { };
            }
        }

        public DeviceComplexInfo GetBatteryInfo(IDeviceConnection type, ModbusMaster master)
        {
            if (!SettingsManager.CanHandleDeviceType(master, type)) return new DeviceComplexInfo { };
            var regs = master.ReadHoldingRegisters(type.ValdConnection.ModbusAddress, 0x0000, 2);
            if (regs == null || regs.Length < 2) return new DeviceComplexInfo { };

            var value = new DeviceComplexInfo() { IsSupportingBaterry = true };
            // Both registers zero is treated as no data; the object returned here is a fresh one,
            // so IsSupportingBaterry stays unset on it.
            if (regs[0] == 0 && regs[1] == 0)
            {
                return new DeviceComplexInfo() { IsInvalid = true };
            }

            value.Value = regs[1];
            value.IsError = false;
            // Only codes 0 and 1 set IsCharging; codes 2, 3, 4 and any other value leave it at its
            // default.
            switch (regs[0])
            {
                case (ushort)TChargeStates.NTCFault_ChargeState:
                    value.IsCharging = false;
                    break;
                case (ushort)TChargeStates.NormalCharging_ChargeState:
                    value.IsCharging = true;
                    break;

            }
            return value;

        }
    }
}
