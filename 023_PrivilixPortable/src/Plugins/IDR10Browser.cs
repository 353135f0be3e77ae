/*
 * Adapts IDR-10 measurement records for the rest of the application: it builds the pulse-data
 * object from a record's blocks, turns the parameter block into per-channel named header values,
 * and narrows the device actions the base class offers. Block type 0 holds the device parameters
 * and pulse data sit in blocks of type 3, while the matrix and source block types are set to -1.
 * Progress tracking is delegated to IDR10SingleProgress.
 */
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.Plugins
{
    public class IDR10Browser : BaseParamFeedbackPDAdd
    {
        public override string DeviceType
        {
            get
            {
                return "IDR-10";
            }

        }

        public override Privilix.Portable.DataModel.IDeviceSingleProgress GetSingleProgressHandler()
        {
            return new IDR10SingleProgress();
        }

        /// <summary>
        /// Only IPdDevice&lt;IComplexPulse&gt; is produced; any other T gives default. The first
        /// type 0 block and at least one pulse block are required, while the source and matrix
        /// blocks are optional and looked up by the -1 types. A built result whose device id fails
        /// MeasureTransferChecker.IsValid for "IDR-10" is discarded as default, and the cast goes
        /// through object because T is not known at compile time to match.
        /// </summary>
        public override T GetData<T>(Privilix.Portable.DataModel.DeviceMeasurement measurement)
        {
            if (typeof(T) == typeof(JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse>))
            {
                var b0 = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
                var b1 = measurement.Blocks.Where(b => b.Type == PulseBlockType).Select(b => b.GetData()).ToList();
                var bs = measurement.Blocks.FirstOrDefault(b => b.Type == SourceBlockType);
                var bv = measurement.Blocks.Where(b => b.Type == MatrixBlockType).Select(b => b.GetData()).FirstOrDefault();
                if (b0 == null || b1.Count == 0)
                    return default(T);
                var res = GetSignals(DeviceType,
                    b0.GetData(),
                    b1,
                    null,
                    bs?.GetData(),
                    bv,
                    measurement,null);
                if (res != null && !MeasureTransferChecker.IsValid(DeviceType, res.Attributes.DeviceId))
                    return default(T);
                return (T)((object)res);
            }
            else
                return default(T);
        }

        /// <summary>
        /// Returns null rather than an empty list for the extra blocks.
        /// </summary>
        protected override List<JalvaRel.Data.SignalHandlerDataBlock> GetOtherBlocks(Privilix.Portable.DataModel.DeviceMeasurement measurement)
        {
            
            return null;
        }

        public override int MatrixBlockType
        {
            get
            {
                return -1;
            }
        }

        public override int PulseBlockType
        {
            get
            {
                return 3;
            }
        }

        public override int SourceBlockType
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Disables AalTest1, AalTest2 and BaseRfm for this device and defers every other action to
        /// the base class.
        /// </summary>
        public override bool SupportsAction(Privilix.Portable.DataModel.DeviceAction mode)
        {
            if (mode == Privilix.Portable.DataModel.DeviceAction.AalTest1 
                || mode == Privilix.Portable.DataModel.DeviceAction.AalTest2
                || mode == Privilix.Portable.DataModel.DeviceAction.BaseRfm)
                return false;
            return base.SupportsAction(mode);
        }

        public override Privilix.Portable.DataModel.MeasureHeaderParameters ParseHeader(Privilix.Portable.DataModel.DeviceMeasurement measurement, DateTime time)
        {
            Privilix.Portable.DataModel.MeasureHeaderParameters results = new Privilix.Portable.DataModel.MeasureHeaderParameters();
            var firstBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (firstBlock != null)
            {
                var parameters = firstBlock.GetData().Deserialize<JalvaRel.Data.IDR.stParameters>();

                results.MeasureType = Privilix.Portable.DataModel.MeasureType.HF;
                List<ushort> enableds = new List<ushort>();
                // Each channel adds five parameters with fixed ids 0, 1, 2, 500 and 501;
                // EnabledChannels collects the zero-based indexes whose flag is set, while labels
                // use one-based numbers.
                for (byte i = 0; i < parameters.PDParameters.Param.Length; i++)
                {
                    string chData = string.Format("{0} {1}", Privilix.Portable.Properties.Resources.Channel, i + 1);
                    if (parameters.PDParameters[i])
                        enableds.Add(i);
                    // Raw fields are scaled here: PDI 125 becomes 12.5, Q02mV 2500 becomes 2.5 V,
                    // and with ChannelSensitivity 4 becomes a charge of 10; trend fields are
                    // multiplied by 0.01, so 150 becomes 1.5.
                    results.Parameters.Add(new Privilix.Portable.DataModel.NamedParameter(0, Privilix.Portable.Properties.Resources.PDIHF, parameters.PDParameters.Param[i].PDI / 10.0, time, chData, Privilix.Portable.DataModel.NamedParameterUnit.Power, i));//$P/мВт
                    results.Parameters.Add(new Privilix.Portable.DataModel.NamedParameter(1, Privilix.Portable.Properties.Resources.Q02HF, (parameters.PDParameters.Param[i].Q02mV / 1000.0) * parameters.PDParameters.Param[i].ChannelSensitivity, time, chData, Privilix.Portable.DataModel.NamedParameterUnit.Nanoculons, i));//$Q/пКл
                    results.Parameters.Add(new Privilix.Portable.DataModel.NamedParameter(2, Privilix.Portable.Properties.Resources.Q02HFV, (parameters.PDParameters.Param[i].Q02mV / 1000.0), time, chData, Privilix.Portable.DataModel.NamedParameterUnit.Volts, i));//$Q/В
                    results.Parameters.Add(new Privilix.Portable.DataModel.NamedParameter(500, Privilix.Portable.Properties.Resources.PDITrend, parameters.PDParameters.Param[i].PDI_t * 0.01, time, chData, Privilix.Portable.DataModel.NamedParameterUnit.TrendYear, i));//$Тренд PDI (дБ/год)
                    results.Parameters.Add(new Privilix.Portable.DataModel.NamedParameter(501, Privilix.Portable.Properties.Resources.Q02Trend, parameters.PDParameters.Param[i].Q02_t * 0.01, time, chData, Privilix.Portable.DataModel.NamedParameterUnit.TrendYear, i));//$Тренд Q (дБ/год)
                }
                results.EnabledChannels = enableds.ToArray();
            }
            else
            {
                // Without a type 0 block, the record is marked Settings only when some block's
                // Type reaches ushort.MaxValue; otherwise MeasureType keeps its default and no
                // parameters are added.
                if (measurement.Blocks.Any(b => b.Type >= ushort.MaxValue))
                    results.MeasureType = Privilix.Portable.DataModel.MeasureType.Settings;
            }

            return results;
        }
    }
}
