/*
 * Describes the TDMM3F device to the plugin host: it groups parameter ids for display, hands out a
 * progress handler, turns a measurement's header block into named parameters, and answers which
 * actions it supports. ParseHeader reads the first type-0 block as an stParameters record. It
 * emits bushing values for each enabled transformer side, then PD values for each enabled channel,
 * then ambient temperatures, humidity and load currents. The ids listed in the display groups are
 * ids that ParseHeader assigns. The mix of HF and UHF channels decides the measurement type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Data;

namespace Privilix.Portable.Plugins
{
    public class TDMM3FBrowser : GisDMBrowser
    {
        public override string DeviceType
        {
            get
            {
                return "TDMM3F";
            }
        }

        /// <summary>
        /// Groups gather parameters by the numeric ids ParseHeader assigns: 1000 is the first
        /// bushing id, 0, 1, 100 and 101 are HF and UHF PD values, and 2003 to 2022 are ambient
        /// readings. Only the bushing group starts expanded and checked.
        /// </summary>
        public override List<NamedParameterGroup> GetNamedParameterGroups()
        {
            var res = new List<NamedParameterGroup>();
            res.Add(new NamedParameterGroup(Resources.IXVANOR_Bushing, 1000) { IsExpanded = true, CheckSelected = true });
            res.Add(new NamedParameterGroup(Resources.IXVANOR_PD, 0, 1, 100, 101) { IsExpanded = false });
            res.Add(new NamedParameterGroup(Resources.IXVANOR_Env, 2003, 2004, 2005, 2006, 2010, 2020, 2021, 2022) { IsExpanded = false });
            return res;
        }

        /// <summary>
        /// A new instance is created on each call rather than cached.
        /// </summary>
        public override IDeviceSingleProgress GetSingleProgressHandler()
        {
            return new GisDmSingleProgress();
        }

        /// <summary>
        /// A header block takes priority over a settings block. With neither, the result has no
        /// parameters and keeps its default MeasureType.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var res = new MeasureHeaderParameters();
            // Only the first block of type 0 is parsed; any later ones are ignored.
            var headerBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (headerBlock != null)
            {
                int hfChanCount = 0;
                int uhfChanCount = 0;
                byte[] data = headerBlock.GetData();
                // The raw header bytes are read as the stParameters layout, and every value below
                // comes from this one record.
                var paramsOld = data.Deserialize<stParameters>();

                // Collects the index of each enabled PD channel, HF or UHF alike, and becomes
                // EnabledChannels.
                var enableUhf = new List<ushort>();

                // Side 0 is labelled HV and side 1 LV.
                for (byte i = 0; i < 2; i++)
                {
                    string hv;
                    if (i == 1)
                        hv = Resources.IXVANOR_LV;
                    else
                        hv = Resources.IXVANOR_HV;
                    // TrSideCount is a bit mask with bit 0 for HV and bit 1 for LV; a value of 2,
                    // for example, emits only the LV set.
                    if ((paramsOld.TrSideCount & (1 << i)) > 0)
                    {
                        // Both sides restart at 1000, so they share ids 1000 to 1018. They are
                        // told apart by the label and the last argument, -10 for HV and -9 for LV.
                        ushort npIndex = 1000;
                        // Raw integers are scaled to display units: a Gamma of 1234 becomes 12.34
                        // percent, and a capacitance of 1500 becomes 150 pF.
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_Gamma, paramsOld.TrSide[i].Gamma / 100.0, time, hv, NamedParameterUnit.Percent, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_GammaPhase, paramsOld.TrSide[i].GammaPhase / 100.0, time, hv, NamedParameterUnit.Degree, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_GammaTrend, paramsOld.TrSide[i].Trend * 0.2, time, hv, NamedParameterUnit.TimesYear, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_KT, paramsOld.TrSide[i].KT * 0.002, time, hv, NamedParameterUnit.PercentDegree, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_KTP, paramsOld.TrSide[i].KTPhase * 1.5, time, hv, NamedParameterUnit.DegreeYear, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_C1, paramsOld.TrSide[i].C[0] * 0.1, time, hv, NamedParameterUnit.pF, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_C2, paramsOld.TrSide[i].C[1] * 0.1, time, hv, NamedParameterUnit.pF, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_C3, paramsOld.TrSide[i].C[2] * 0.1, time, hv, NamedParameterUnit.pF, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_TG1, paramsOld.TrSide[i].tg[0] * 0.01, time, hv, NamedParameterUnit.Percent, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_TG2, paramsOld.TrSide[i].tg[1] * 0.01, time, hv, NamedParameterUnit.Percent, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_TG3, paramsOld.TrSide[i].tg[2] * 0.01, time, hv, NamedParameterUnit.Percent, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_CURR1, paramsOld.TrSide[i].SourceAmplitude[0] / 10.0, time, hv, NamedParameterUnit.Miliamps, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_CURR2, paramsOld.TrSide[i].SourceAmplitude[1] / 10.0, time, hv, NamedParameterUnit.Miliamps, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_CURR3, paramsOld.TrSide[i].SourceAmplitude[2] / 10.0, time, hv, NamedParameterUnit.Miliamps, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_SH1, paramsOld.TrSide[i].SourcePhase[0] * 0.01, time, hv, NamedParameterUnit.Degree, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_SH2, paramsOld.TrSide[i].SourcePhase[1] * 0.01, time, hv, NamedParameterUnit.Degree, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_SH3, paramsOld.TrSide[i].SourcePhase[2] * 0.01, time, hv, NamedParameterUnit.Degree, (short)(-10 + i)));
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_Freq, paramsOld.TrSide[i].Frequency, time, hv, NamedParameterUnit.Hz, (short)(-10 + i)));
                        // The stored value carries a +70 offset, so a raw 95 reads as 25 °C;
                        // unlike the ambient temperatures, it is not range-checked.
                        res.Parameters.Add(new NamedParameter(npIndex++, Resources.BP_Temperature, paramsOld.TrSide[i].Temperature - 70, time, hv, NamedParameterUnit.Celsius, (short)(-10 + i)));
                    }
                }
                // Six channels map to bits 0 to 5 of Channels. A set bit enables the channel, and
                // its PDSource picks the HF set (0) or the UHF set (any other value).
                for (byte i = 0; i < 6; i++)
                {
                    // Labels are 1-based, so index 0 shows as channel 1, while the last
                    // constructor argument keeps the 0-based index.
                    string chanText = string.Format("{0} {1}", Resources.Channel, i+1);
                    if ((paramsOld.PDParameters.Channels & ((ulong)1 << i)) > 0)
                    {
                        enableUhf.Add(i);
                        if(paramsOld.PDParameters.Param[i].PDSource == 0)
                        {
                            hfChanCount++;
                            res.Parameters.Add(new NamedParameter(0, Resources.PDIHF, (paramsOld.PDParameters.Param[i].PDI / 10.0), time, chanText, NamedParameterUnit.Power, i));
                            // Q02mV is divided by 1000 to get volts and then multiplied by the
                            // channel sensitivity. For example, 250 with a sensitivity of 2 gives
                            // 0.5 nC, while id 2 keeps the 0.25 V value.
                            res.Parameters.Add(new NamedParameter(1, Resources.Q02HF, (paramsOld.PDParameters.Param[i].Q02mV / 1000.0) * paramsOld.PDParameters.Param[i].ChannelSensitivity, time, chanText, NamedParameterUnit.Nanoculons, i));
                            res.Parameters.Add(new NamedParameter(2, Resources.Q02HFV,  (paramsOld.PDParameters.Param[i].Q02mV / 1000.0), time, chanText, NamedParameterUnit.Volts, i));
                            // HF and UHF channels share trend and jump ids 500, 501, 600 and 601,
                            // so only the channel index argument separates them.
                            res.Parameters.Add(new NamedParameter(500, Resources.PDITrend, paramsOld.PDParameters.Param[i].PDI_t * 0.01, time, chanText, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, paramsOld.PDParameters.Param[i].Q02_t * 0.01, time, chanText, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter(600, Resources.PdiJump, paramsOld.PDParameters.Param[i].PDI_j, time, chanText, NamedParameterUnit.Percent, i));
                            res.Parameters.Add(new NamedParameter(601, Resources.AmpJump, paramsOld.PDParameters.Param[i].Q02_j, time, chanText, NamedParameterUnit.Percent, i));
                        }
                        else
                        {
                            uhfChanCount++;
                            // UHF values are passed through unscaled, and the same Q02mV field is
                            // reported in dBm here.
                            res.Parameters.Add(new NamedParameter(100, Resources.PDIUHF, (paramsOld.PDParameters.Param[i].Energy), time, chanText, NamedParameterUnit.Energy, i));
                            res.Parameters.Add(new NamedParameter(101, Resources.Q02UHF, (paramsOld.PDParameters.Param[i].Q02mV), time, chanText, NamedParameterUnit.dBm, i));
                            res.Parameters.Add(new NamedParameter(500, Resources.PDITrendUHF, paramsOld.PDParameters.Param[i].PDI_t * 0.01, time, chanText, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, paramsOld.PDParameters.Param[i].Q02_t * 0.01, time, chanText, NamedParameterUnit.TrendYear, i));
                            res.Parameters.Add(new NamedParameter(600, Resources.EnergyJump, paramsOld.PDParameters.Param[i].PDI_j, time, chanText, NamedParameterUnit.Percent, i));
                            res.Parameters.Add(new NamedParameter(601, Resources.AmpJump, paramsOld.PDParameters.Param[i].Q02_j, time, chanText, NamedParameterUnit.Percent, i));
                        }
                    }
                }

                res.EnabledChannels = enableUhf.ToArray();
                // Four ambient temperatures are read: i 0 to 2 read Temperature[0..2] under
                // numbered names, and i 3 reads Temperature[6] under the plain name. Their ids run
                // from 2003 to 2006.
                for (byte i = 0; i < 4; i++)
                {
                    string name;
                    int ind = i;
                    if(i == 3)
                    {
                        ind = 6;
                        name = Resources.Temperature; 
                    }
                    else
                        name = string.Format(Resources.TemperatureX, i + 1);
                    double temp = paramsOld.Temperature[ind] - 70;
                    // Readings must lie strictly between -70 and 180. A raw 0, which gives -70, is
                    // skipped, as is any raw value of 250 or more.
                    if (temp > -70 && temp < 180)
                    {
                        res.Parameters.Add(new NamedParameter((ushort)(2003 + i), name, temp, time, Resources.Misc, NamedParameterUnit.Celsius, short.MinValue));
                    }
                }
                // Humidity is added only when it is 1 to 100, so a raw 0 is left out.
                if (paramsOld.Humidity[0] > 0 && paramsOld.Humidity[0] <= 100)
                {
                    res.Parameters.Add(new NamedParameter(2010, Resources.Humidity, paramsOld.Humidity[0], time, Resources.Misc, NamedParameterUnit.Percent, short.MinValue));
                }
                // Three load currents come from the first SideToSideData entry with ids 2020 to
                // 2022. Unlike temperature and humidity, they are added without any range check.
                for (byte i = 0; i < 3; i++)
                {
                    string name = string.Format(Resources.LoadCurrent1, i + 1);
                    res.Parameters.Add(new NamedParameter((ushort)(2020 + i), name, paramsOld.SideToSideData[0].CurrentAmpl[i], time, Resources.Misc, NamedParameterUnit.Ampers, short.MinValue));
                }

                // Pure HF or pure UHF channels give that type. Mixed channels, and also no enabled
                // channels at all, both fall through to HFUHF.
                if(hfChanCount > 0 && uhfChanCount == 0)
                    res.MeasureType = MeasureType.HF;
                else if (uhfChanCount > 0 && hfChanCount == 0)
                    res.MeasureType = MeasureType.UHF;
                else
                    res.MeasureType = MeasureType.HFUHF;
            }
            else if(measurement.Blocks.Any(b=>b.Type >= 0xFFFF))
            {
                // With no header block, any block typed 0xFFFF or higher marks the measurement as
                // settings, and no parameters are added.
                res.MeasureType = MeasureType.Settings;
            }
            return res;
        }

        /// <summary>
        /// Turns on 3D online location and turns off log loading and online testing for this
        /// device; every other action is left to the base browser.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.Location3DOnline:
                    return true;
                case DeviceAction.LoadingLogs:
                    return false;
                case DeviceAction.OnlineTest:
                    return false;
                default:
                    return base.SupportsAction(mode);
            }
        }
    }
}
