/*
 * Report extensions for CDM devices that read alarm thresholds from a measurement's stored
 * parameter block. Each GetChannelParameters takes the first block of Type 0, deserializes it into
 * the device-specific stParameters layout, and reads its AlarmEnable bit mask. It builds a
 * ReportChannelParameters with shared trend and jump limits, then adds one ReportChannelData per
 * channel, zeroing any level or jump value whose alarm bit is off. CDM6Report uses the CDMv2
 * layout with PDTableParam; CDM45Report and CDM30Report use their own layouts with Param;
 * CDM15Report reuses CDM30's parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalvaRel.Data;
using JalvaRel.PdExpert;
using CDMv2 = JalvaRel.Data.CDMv2;
using CDM45 = JalvaRel.Data.CDM45;
using CDM30 = JalvaRel.Data.CDM30;

namespace Privilix.Portable.Reporting
{
    public class CDM6Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "CDM-6/15/30/45";
            }
        }

        /// <summary>
        /// Returns true, as every report class in this file does.
        /// </summary>
        public override bool Recomendations {
            get {
                return true;
            }
        }

        public override ReportChannelParameters GetChannelParameters(DataModel.DeviceMeasurement measurement) {
            try {
                // Only the first Type 0 block is read. When there is none, the method returns
                // null, the same result as a block that fails to parse.
                DataModel.DeviceMeasurement.Block block = measurement.Blocks.FirstOrDefault((DataModel.DeviceMeasurement.Block b) => {
                    return b.Type == 0;
                });
                if (block == null) {
                    return null;
                }
                CDMv2.stParameters parameters = block.GetData().Deserialize<CDMv2.stParameters>();
                // BitArray numbers bits from the lowest bit of the first byte, so on a
                // little-endian machine index n is bit n of AlarmEnable. For example, a mask of
                // 0x0C00 sets indexes 10 and 11: both level values are kept and both jump values
                // become 0.
                System.Collections.BitArray alarms = new System.Collections.BitArray(BitConverter.GetBytes(parameters.AlarmEnable));
                bool pdiLevelEnabled = alarms[11];
                bool pdiJumpEnabled = alarms[15];
                bool q02LevelEnabled = alarms[10];
                bool q02JumpEnabled = alarms[14];
                // Trend limits are stored scaled by 100 and divided here, so a raw 250 becomes
                // 2.5; jump limits are copied unchanged. Index 0 supplies the warning value and
                // index 1 the alarm value.
                ReportChannelParameters reportChannelParameters = new ReportChannelParameters {
                    TrendWarning = parameters.PDParameters.PSpeed[0] * 0.01f,
                    TrendAlarm = parameters.PDParameters.PSpeed[1] * 0.01f,
                    JumpWarning = parameters.PDParameters.PJump[0],
                    JumpAlarm = parameters.PDParameters.PJump[1]
                };
                // Channels are keyed by their zero-based position, and every entry of the table
                // gets one ReportChannelData.
                for (byte channel = 0; channel < parameters.PDParameters.PDTableParam.Length; channel = (byte)(channel + 1)) {
                    // Each value is kept only when its alarm bit is set and is 0 otherwise. The _t
                    // fields are divided by 100 like the trend limits, while the _j fields are
                    // not; with bit 11 set, a PDI_t of 1500 gives 15.0.
                    float phase2Level = pdiLevelEnabled ? (parameters.PDParameters.PDTableParam[channel].PDI_t * 0.01f) : 0f;
                    float phase2Jump = pdiJumpEnabled ? parameters.PDParameters.PDTableParam[channel].PDI_j : 0f;
                    float phase3Level = q02LevelEnabled ? (parameters.PDParameters.PDTableParam[channel].Q02_t * 0.01f) : 0f;
                    float phase3Jump = q02JumpEnabled ? parameters.PDParameters.PDTableParam[channel].Q02_j : 0f;
                    reportChannelParameters.Add(channel, new ReportChannelData(phase2Level, phase2Jump, phase3Level, phase3Jump));
                }
                return reportChannelParameters;
            }
            catch {
                return null;
            }
        }
    }

    public class CDM45Report : PDReportExtension {
        public override string DeviceType {
            get {
                return "CDM-45";
            }
        }

        public override bool Recomendations {
            get {
                return true;
            }
        }

        /// <summary>
        /// Same steps as CDM6Report, but the block is deserialized with the CDM45 structure, whose
        /// per-channel array is Param.
        /// </summary>
        public override ReportChannelParameters GetChannelParameters(DataModel.DeviceMeasurement measurement) {
            try {
                DataModel.DeviceMeasurement.Block block = measurement.Blocks.FirstOrDefault((DataModel.DeviceMeasurement.Block b) => {
                    return b.Type == 0;
                });
                if (block == null) {
                    return null;
                }
                CDM45.stParameters parameters = block.GetData().Deserialize<CDM45.stParameters>();
                System.Collections.BitArray alarms = new System.Collections.BitArray(BitConverter.GetBytes(parameters.AlarmEnable));
                bool pdiLevelEnabled = alarms[11];
                bool pdiJumpEnabled = alarms[15];
                bool q02LevelEnabled = alarms[10];
                bool q02JumpEnabled = alarms[14];
                ReportChannelParameters reportChannelParameters = new ReportChannelParameters {
                    TrendWarning = parameters.PDParameters.PSpeed[0] * 0.01f,
                    TrendAlarm = parameters.PDParameters.PSpeed[1] * 0.01f,
                    JumpWarning = parameters.PDParameters.PJump[0],
                    JumpAlarm = parameters.PDParameters.PJump[1]
                };
                for (byte channel = 0; channel < parameters.PDParameters.Param.Length; channel = (byte)(channel + 1)) {
                    float phase2Level = pdiLevelEnabled ? (parameters.PDParameters.Param[channel].PDI_t * 0.01f) : 0f;
                    float phase2Jump = pdiJumpEnabled ? parameters.PDParameters.Param[channel].PDI_j : 0f;
                    float phase3Level = q02LevelEnabled ? (parameters.PDParameters.Param[channel].Q02_t * 0.01f) : 0f;
                    float phase3Jump = q02JumpEnabled ? parameters.PDParameters.Param[channel].Q02_j : 0f;
                    reportChannelParameters.Add(channel, new ReportChannelData(phase2Level, phase2Jump, phase3Level, phase3Jump));
                }
                return reportChannelParameters;
            }
            catch {
                return null;
            }
        }
    }

    public class CDM30Report : CDM45Report {
        public override string DeviceType {
            get {
                return "CDM-30";             
            }
        }

        public override bool Recomendations {
            get {
                return true;
            }
        }

        /// <summary>
        /// Overrides instead of inheriting CDM45Report's parsing so the block is read with the
        /// CDM30 structure; the steps and scaling are otherwise identical.
        /// </summary>
        public override ReportChannelParameters GetChannelParameters(DataModel.DeviceMeasurement measurement) {
            try {
                DataModel.DeviceMeasurement.Block block = measurement.Blocks.FirstOrDefault((DataModel.DeviceMeasurement.Block b) => {
                    return b.Type == 0;
                });
                if (block == null) {
                    return null;
                }
                CDM30.stParameters parameters = block.GetData().Deserialize<CDM30.stParameters>();
                System.Collections.BitArray alarms = new System.Collections.BitArray(BitConverter.GetBytes(parameters.AlarmEnable));
                bool pdiLevelEnabled = alarms[11];
                bool pdiJumpEnabled = alarms[15];
                bool q02LevelEnabled = alarms[10];
                bool q02JumpEnabled = alarms[14];
                ReportChannelParameters reportChannelParameters = new ReportChannelParameters {
                    TrendWarning = parameters.PDParameters.PSpeed[0] * 0.01f,
                    TrendAlarm = parameters.PDParameters.PSpeed[1] * 0.01f,
                    JumpWarning = parameters.PDParameters.PJump[0],
                    JumpAlarm = parameters.PDParameters.PJump[1]
                };
                for (byte channel = 0; channel < parameters.PDParameters.Param.Length; channel = (byte)(channel + 1)) {
                    float phase2Level = pdiLevelEnabled ? (parameters.PDParameters.Param[channel].PDI_t * 0.01f) : 0f;
                    float phase2Jump = pdiJumpEnabled ? parameters.PDParameters.Param[channel].PDI_j : 0f;
                    float phase3Level = q02LevelEnabled ? (parameters.PDParameters.Param[channel].Q02_t * 0.01f) : 0f;
                    float phase3Jump = q02JumpEnabled ? parameters.PDParameters.Param[channel].Q02_j : 0f;
                    reportChannelParameters.Add(channel, new ReportChannelData(phase2Level, phase2Jump, phase3Level, phase3Jump));
                }
                return reportChannelParameters;
            }
            catch {
                return null;
            }
        }
    }

    /// <summary>
    /// Only DeviceType changes; parsing and Recomendations come from CDM30Report, so CDM-15 blocks
    /// are read with the CDM30 structure.
    /// </summary>
    public class CDM15Report : CDM30Report {
        public override string DeviceType {
            get {
                return "CDM-15";
            }
        }
    }
}
