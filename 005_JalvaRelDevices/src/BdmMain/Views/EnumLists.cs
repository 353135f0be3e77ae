/*
 * Exposes every value of the BdmMain serial, Modbus, slave type and phase enums as static arrays,
 * for use as item sources in the views.
 */
using JalvaRel.Setup.Standard;
using System;

namespace JalvaRel.Devices.BdmMain.Views
{
    public class EnumLists
    {
        /// <summary>
        /// Each access calls Enum.GetValues again and returns a new array. Values come back ordered
        /// by their underlying numeric value, not by declaration order.
        /// </summary>
        public static Array BaudRateSource => Enum.GetValues(typeof(UsartBaudRateBdmMainStruct));
        public static Array ParitySource => Enum.GetValues(typeof(UsartParityBdmMainStruct));
        public static Array DataBitsSource => Enum.GetValues(typeof(UsartDataBitsBdmMainStruct));
        public static Array StopBitsSource => Enum.GetValues(typeof(UsartStopBitsBdmMainStruct));
        public static Array ModbusTypesSource => Enum.GetValues(typeof(ModbusTypesBdmMainStruct));
        public static Array SlaveTypesSource => Enum.GetValues(typeof(SlaveTypeBdmMainStruct));
        public static Array PhaseTypesSource => Enum.GetValues(typeof(PhaseEnumBdmMainStruct));
    }
}
