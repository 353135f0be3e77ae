/*
 * Turns an IXVANOR-S device measurement into a flat list of named parameters. ParseHeader finds
 * the first block of type 0, deserializes it into stParameters, and stops if the device ID fails
 * the transfer check. For each of six channels enabled in a bitmask, it adds either HF or UHF
 * partial-discharge values. It then adds transformer temperatures, air readings, load and
 * vibration, and sets the measure type from how many HF and UHF channels it counted. Without a
 * type-0 block, any block of type 65535 or more marks the result as settings.
 */
using JalvaRel.Data;
using JalvaRel.Data.TDMS;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.Plugins
{
    public class IxvanorSBrowser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "IXVANOR-S";
            }
        }

        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            MeasureHeaderParameters parameters = new MeasureHeaderParameters();

            // Only the first type-0 block is read; any later type-0 blocks are ignored.
            var block = measurement.Blocks.FirstOrDefault(b => b.Type == 0);

            if (block != null)
            {
                // These count enabled channels whose PDSource is 0 (hfc) or non-zero (uhfc), and
                // they decide MeasureType at the end.
                int hfc = 0;
                int uhfc = 0;
                stParameters stParams = block.GetData().Deserialize<stParameters>();

                if (!MeasureTransferChecker.IsValid(DeviceType, stParams.DeviceID))
                {
                    // A failed device check returns a fresh result with MeasureType.None, so
                    // nothing parsed from this block is kept.
                    return new MeasureHeaderParameters() { MeasureType = MeasureType.None };
                }

                List<ushort> enabledChannels = new List<ushort>();
                // Bit i of Channels enables channel i. For example, Channels 0b000101 enables
                // indices 0 and 2, which are keyed "Channel 1" and "Channel 3"; the stored index
                // stays zero-based while the key is one-based.
                for (byte i = 0; i < 6; i++)
                {
                    string key = $"{Resources.Channel} {i + 1}";

                    if ((stParams.PDParameters.Channels & (0x01 << i)) > 0)
                    {
                        enabledChannels.Add(i);

                        // Pulses per second is SumPDAmpl divided by the read time converted by
                        // 0.001, using StopRead1 for channels 0–2 and StopRead2 for channels 3–5.
                        // For example, SumPDAmpl 500 with StopRead1 2000 gives 500 / 2.0 = 250.
                        double pps = stParams.PDParameters.Param[i].SumPDAmpl / (i < 3 ? stParams.PDParameters.StopRead1 * 0.001 : stParams.PDParameters.StopRead2 * 0.001);
                        parameters.Parameters.Add(new NamedParameter(20000, Resources.PPS, Math.Round(pps, 2), time, key, NamedParameterUnit.None, i));

                        if (stParams.PDParameters.Param[i].PDSource == 0)
                        {
                            hfc++;
                            // PDI is stored in tenths. Q02mV is divided by 1000 for the volts
                            // value and also multiplied by ChannelSensitivity for the charge
                            // value; Q02mV 250 with sensitivity 4 gives 0.25 and 1.0.
                            parameters.Parameters.Add(new NamedParameter(0, Resources.PDIHF, stParams.PDParameters.Param[i].PDI / 10.0, time, key, NamedParameterUnit.Power, i));
                            parameters.Parameters.Add(new NamedParameter(1, Resources.Q02HF, stParams.PDParameters.Param[i].Q02mV / 1000.0 * stParams.PDParameters.Param[i].ChannelSensitivity, time, key, NamedParameterUnit.Nanoculons, i));
                            parameters.Parameters.Add(new NamedParameter(2, Resources.Q02HFV, stParams.PDParameters.Param[i].Q02mV / 1000.0, time, key, NamedParameterUnit.Volts, i));

                            // Trend values are stored in hundredths. Ids 500, 501, 600 and 601
                            // also appear in the UHF branch, so the same id carries a different
                            // name depending on the source.
                            parameters.Parameters.Add(new NamedParameter(500, Resources.PDITrend, stParams.PDParameters.Param[i].PDI_t * 0.01, time, key, NamedParameterUnit.TrendYear, i));
                            parameters.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, stParams.PDParameters.Param[i].Q02_t * 0.01, time, key, NamedParameterUnit.TrendYear, i));
                            parameters.Parameters.Add(new NamedParameter(600, Resources.PdiJump, stParams.PDParameters.Param[i].PDI_j, time, key, NamedParameterUnit.Percent, i));
                            parameters.Parameters.Add(new NamedParameter(601, Resources.AmpJump, stParams.PDParameters.Param[i].Q02_j, time, key, NamedParameterUnit.Percent, i));
                        }
                        else
                        {
                            uhfc++;
                            // UHF channels report Energy and Q02mV without scaling, and Q02mV is
                            // labelled in dBm here rather than volts.
                            parameters.Parameters.Add(new NamedParameter(100, Resources.PDIUHF, stParams.PDParameters.Param[i].Energy, time, key, NamedParameterUnit.Energy, i));
                            parameters.Parameters.Add(new NamedParameter(101, Resources.Q02UHF, stParams.PDParameters.Param[i].Q02mV, time, key, NamedParameterUnit.dBm, i));

                            parameters.Parameters.Add(new NamedParameter(500, Resources.PDITrendUHF, stParams.PDParameters.Param[i].PDI_t * 0.01, time, key, NamedParameterUnit.TrendYear, i));
                            parameters.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, stParams.PDParameters.Param[i].Q02_t * 0.01, time, key, NamedParameterUnit.TrendYear, i));
                            parameters.Parameters.Add(new NamedParameter(600, Resources.EnergyJump, stParams.PDParameters.Param[i].PDI_j, time, key, NamedParameterUnit.Percent, i));
                            parameters.Parameters.Add(new NamedParameter(601, Resources.AmpJump, stParams.PDParameters.Param[i].Q02_j, time, key, NamedParameterUnit.Percent, i));
                        }
                    }
                }

                parameters.EnabledChannels = enabledChannels.ToArray();

                // Temperatures outside the open range (-70, 180) are skipped. The rest get id 4000
                // + i, so index 2 becomes id 4002 with label number 3.
                for (ushort i = 0; i < stParams.Tdms.TransTemp.Length; i++)
                {
                    if (stParams.Tdms.TransTemp[i] <= -70.0f || stParams.Tdms.TransTemp[i] >= 180.0f)
                        continue;
                    parameters.Parameters.Add(new NamedParameter((ushort)(4000 + i), string.Format(Resources.TransTem, (i + 1)), stParams.Tdms.TransTemp[i], time, Resources.Misc, NamedParameterUnit.Celsius, -32768));
                }

                if (stParams.Tdms.AirTemp > -70 && stParams.Tdms.AirTemp < 180)
                {
                    parameters.Parameters.Add(new NamedParameter(2001, Resources.Temperature, stParams.Tdms.AirTemp, time, Resources.Misc, NamedParameterUnit.Celsius, -32768));
                }

                // Humidity is kept only if it is above 0 and at most 100.
                if (stParams.Tdms.AirHum > 0.0f && stParams.Tdms.AirHum <= 100.0f)
                {
                    parameters.Parameters.Add(new NamedParameter(2002, Resources.Humidity, stParams.Tdms.AirHum, time, Resources.Misc, NamedParameterUnit.Percent, -32768));
                }

                // Load and the two vibration bands are added without any range check. These
                // general readings use -32768 in place of a channel index.
                parameters.Parameters.Add(new NamedParameter(4010, Resources.LoadPercent, stParams.Tdms.LoadPercent, time, Resources.Misc, NamedParameterUnit.Percent, -32768));
                parameters.Parameters.Add(new NamedParameter(4011, string.Format(Resources.VibSpeed, "1000-2000"), stParams.Tdms.Vibration_1000_2000, time, Resources.Misc, NamedParameterUnit.None, -32768));
                parameters.Parameters.Add(new NamedParameter(4012, string.Format(Resources.VibSpeed, "10-1000"), stParams.Tdms.Vibration_10_1000, time, Resources.Misc, NamedParameterUnit.None, -32768));

                // If no channel is enabled, both counts are 0, so the result falls through to
                // HFUHF.
                if (hfc > 0 && uhfc == 0)
                    parameters.MeasureType = MeasureType.HF;
                else if (uhfc > 0 && hfc == 0)
                    parameters.MeasureType = MeasureType.UHF;
                else
                    parameters.MeasureType = MeasureType.HFUHF;
            }
            else if (measurement.Blocks.Any(b => b.Type >= 65535))
            {
                parameters.MeasureType = MeasureType.Settings;
            }

            // When there is no type-0 block and no settings block, the result is returned as
            // constructed, with no parameters added.
            return parameters;
        }
    }
}
