/*
 * Holds one shared instance that caches a temperature calculator per id and a permissible-current
 * calculator per device and offset. Each calculator is built from the settings passed on the first
 * call for its key. Calculate rewrites distributed temperature values in place, using the latest
 * current reading when it is under an hour old. CalculatePermittableCurrent feeds three phases of
 * averaged temperatures, rated currents and day-long shield current averages into the cached
 * calculator. Both methods swallow every exception: Calculate then leaves the values untouched,
 * and CalculatePermittableCurrent returns null.
 */
using CableTemperature;
using JalvaRel.Data;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.CustomProtocols
{
    public class TemperatureFactory
    {
        private static readonly TemperatureFactory current = new TemperatureFactory();
        public static TemperatureFactory Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// The lock covers only the find-or-create step on both lists. The calculations themselves
        /// run outside it.
        /// </summary>
        private readonly object _lock = new object();
        private List<TemperatureCalculator> _calcsTemper = new List<TemperatureCalculator>();
        private List<PermissibleCurrentCalculation> _calcsCurrent = new List<PermissibleCurrentCalculation>();

        public void Calculate(uint id, List<DistValue> values, CableTemperatureSettings settings)
        {
            try
            {
                TemperatureCalculator calc = null;

                lock (_lock)
                {
                    // Settings are used only when a calculator is created, so later changes to the
                    // settings for an existing id have no effect.
                    calc = _calcsTemper.FirstOrDefault(c => c.Id == id);
                    if (calc == null)
                    {
                        calc = new TemperatureCalculator(id, new InputParameters(new TotalInitialParameters()
                        {
                            AlfaCu = settings.AlfaG,
                            Ccu = settings.Ccu,
                            Cpe = settings.Cpe,
                            F = settings.F,
                            H = ServerVariables.Factory.MeasurementInterval,
                            K_sg = settings.K_sg,
                            Lymda_pe = settings.Lymda_pe,
                            Plcu = settings.Plcu,
                            Plpe = settings.Plpe,
                            R1 = settings.R1,
                            R3 = settings.R3,
                            Rg_k = settings.Rg_k,
                            Sg_Cu = settings.Sg_k
                        }));
                        _calcsTemper.Add(calc);
                    }
                }

                if (calc == null)
                    return;

                // A missing reading, or one older than an hour, leaves the values unchanged. For
                // example, a reading at 09:00 checked at 10:30 is 1.5 hours old, so the method
                // returns.
                ComplexValue cur = SqlCommands.GetLastValue(settings.DeviceKey, settings.CurrenrAddress, out _);
                if (cur == null || (DateTime.Now - cur.Time).TotalHours > 1)
                    return;

                // Results are written back by position. If the result array is shorter than
                // values, the loop throws and the catch keeps any values already overwritten.
                double[] calculated = calc.Calculate(values.Select(v => v.Value).ToArray(), cur.Value);
                if (calculated == null)
                    return;

                for (int i = 0; i < values.Count; i++)
                {
                    values[i].Value = calculated[i];
                }
            }
            catch { }
        }

        /// <summary>
        /// The settings array must hold exactly three entries, one per phase A, B and C, in order.
        /// The averageCore and averageShield arrays are read at the same indices.
        /// </summary>
        public Current CalculatePermittableCurrent(double[] averageCore, double[] averageShield, CableTemperatureSettings[] settings, uint device, int offset)
        {
            try
            {
                PermissibleCurrentCalculation calc = null;

                lock (_lock)
                {
                    if (settings.Length != 3)
                        return null;

                    // The key is device plus offset. Only settings[0] is used to build a new
                    // calculator.
                    calc = _calcsCurrent.FirstOrDefault(c => c.Device == device && c.Offset == offset);
                    if (calc == null)
                    {
                        calc = new PermissibleCurrentCalculation(device, offset, new InitialConditions(new TotalInitialParameters()
                        {
                            AlfaCu = settings[0].AlfaG,
                            Ccu = settings[0].Ccu,
                            Cpe = settings[0].Cpe,
                            F = settings[0].F,
                            H = ServerVariables.Factory.MeasurementInterval,
                            K_sg = settings[0].K_sg,
                            Lymda_pe = settings[0].Lymda_pe,
                            Plcu = settings[0].Plcu,
                            Plpe = settings[0].Plpe,
                            R1 = settings[0].R1,
                            R3 = settings[0].R3,
                            Rg_k = settings[0].Rg_k,
                            Sg_Cu = settings[0].Sg_k,
                            Construction = settings[0].Construction,
                            GammaCu = settings[0].GammaCu,
                            L = settings[0].L,
                            Lymda_Gr = settings[0].Lymda_Gr,
                            R2 = settings[0].R2,
                            R4 = settings[0].R4,
                            Se_Cu = settings[0].Se_Cu,
                            T0 = settings[0].T0
                        }));
                        _calcsCurrent.Add(calc);
                    }
                }

                InputData data = new InputData();

                for (int i = 0; i < settings.Length; i++)
                {
                    double? Ig = settings[i].RatedCurrent;
                    // A missing rated current on any phase aborts the whole calculation with null.
                    if (Ig == null)
                        return null;

                    // Each phase reads the shield current from its own settings.
                    double? Ie_ = GetAverage(settings[i].DeviceKeyShield, settings[i].CurrenrAddressShield);
                    // A null here means there was no history in the last day or the lookup failed.
                    // Either way, no result is produced.
                    if (Ie_ == null)
                        return null;

                    switch (i)
                    {
                        case 0:
                        {
                            data.IeA = Ie_.Value;
                            data.IgA = Ig.Value;
                            data.TeA = averageShield[i];
                            data.TgA = averageCore[i];
                        } break;
                        case 1:
                        {
                            data.IeB = Ie_.Value;
                            data.IgB = Ig.Value;
                            data.TeB = averageShield[i];
                            data.TgB = averageCore[i];
                        } break;
                        case 2:
                        {
                            data.IeC = Ie_.Value;
                            data.IgC = Ig.Value;
                            data.TeC = averageShield[i];
                            data.TgC = averageCore[i];
                        } break;
                    }
                }

                return calc.Calculation(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Averages the last 24 hours of converted history for one address. The device and address
        /// are cast to the types SqlCommands expects.
        /// </summary>
        private static double? GetAverage(int device, int address)
        {
            try
            {
                DateTime date = DateTime.Now;

                List<HistoryItem> history = SqlCommands.GetHistoryConverted((ushort)address, (uint)device, date.Subtract(TimeSpan.FromDays(1)), date);

                if (history == null || history.Count == 0)
                    return null;

                double average = history.Average(v => v.Value);
                // Low averages are raised to a floor of 50. For example, readings of 20 and 40
                // average 30, so the method returns 50.
                if (average < 50)
                    return 50;

                return average;
            }
            catch
            {
                return null;
            }
        }
    }
}
