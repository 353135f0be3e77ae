/*
 * Keeps one shared set of cable calculators and runs them on measured values. Calculate finds or
 * creates a TemperatureCalculator by id and rewrites a list of distance values in place using the
 * latest current reading. CalculatePermittableCurrent finds or creates a
 * PermissibleCurrentCalculation by device and offset and feeds it three phases of temperatures and
 * currents. The lock covers only finding and adding calculators, so the calculations themselves
 * run outside it. Both methods swallow exceptions.
 */
using CableTemperature;
using JalvaRel.Data;
using JalvaRel.Server.DB;
using JalvaRel.Server.ComplexSignals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.CustomProtocols
{
    public class TemperatureFactory
    {
        /// <summary>
        /// A single process-wide instance, so all callers share the same calculator caches.
        /// </summary>
        public static TemperatureFactory Current => current;

        private static readonly TemperatureFactory current = new TemperatureFactory();

        private readonly object _lock = new object();

        /// <summary>
        /// Calculators are kept for the life of the process. Once created, an entry is reused for
        /// its key and never replaced, so later changes to the settings do not reach an existing
        /// calculator.
        /// </summary>
        private List<TemperatureCalculator> _calcsTemper = new List<TemperatureCalculator>();
        private List<PermissibleCurrentCalculation> _calcsCurrent = new List<PermissibleCurrentCalculation>();

        /// <summary>
        /// settings builds the calculator only on the first call for an id. After that, only its
        /// DeviceKey and CurrenrAddress are read, to fetch the current value.
        /// </summary>
        public void Calculate(uint id, List<DistValue> values, CableTemperatureSettings settings)
        {
            try
            {
                TemperatureCalculator calc = null;
                lock (_lock)
                {
                    calc = _calcsTemper.FirstOrDefault(c => c.Id == id);
                    if (calc == null)
                    {
                        calc = new TemperatureCalculator(id, new InputParameters(
                            new TotalInitialParameters()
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
                if (calc == null) return;
                // Skips the calculation when there is no current reading or it is older than one
                // hour. A reading taken at 10:00 and seen at 11:30 is 1.5 hours old, so the values
                // are left unchanged.
                var currentValObj = DataStorageService.Current.GetLastValue(settings.DeviceKey, settings.CurrenrAddress, out string _);
                if (currentValObj == null || (DateTime.Now - currentValObj.Time).TotalHours > 1) return;
                // Results are written back by index, so results must be at least as long as
                // values. An exception here is swallowed, and any values already written stay
                // written.
                var results = calc.Calculate(values.Select(v=>v.Value).ToArray(), currentValObj.Value);
                if (results == null) return;
                for (int i = 0; i < values.Count; i++)
                {
                    values[i].Value = results[i];
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Returns the calculator's result for phases A, B and C (indexes 0 to 2 of every array).
        /// It returns null when settings does not hold exactly three entries, a rated current or
        /// shield average is missing, or anything throws.
        /// </summary>
        public Current CalculatePermittableCurrent(double[] averageCore, double[] averageShield,
            CableTemperatureSettings[] settings, long device, int offset)
        {
            try
            {
                PermissibleCurrentCalculation calc = null;
                lock (_lock)
                {
                    if(settings.Length != 3)
                    {
                        return null;
                    }
                    calc = _calcsCurrent.FirstOrDefault(c => c.Device == device && c.Offset == offset);
                    if (calc == null)
                    {
                        // Only settings[0] builds the calculator; the per-phase settings supply
                        // just the rated current and the shield current source.
                        calc = new PermissibleCurrentCalculation(device, offset,
                            new InitialConditions(new TotalInitialParameters()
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
                    double? ratedCurrent = settings[i].RatedCurrent;
                    if (ratedCurrent == null) return null;
                    // Each phase reads the shield current from its own settings.
                    var shieldCurrent = GetAverage(settings[i].DeviceKeyShield, settings[i].CurrenrAddressShield);
                    if (shieldCurrent == null) return null;
                    switch (i)
                    {
                        case 0:
                            data.IeA = shieldCurrent.Value;
                            data.IgA = ratedCurrent.Value;
                            data.TeA = averageShield[i];
                            data.TgA = averageCore[i];
                            break;
                        case 1:
                            data.IeB = shieldCurrent.Value;
                            data.IgB = ratedCurrent.Value;
                            data.TeB = averageShield[i];
                            data.TgB = averageCore[i];
                            break;
                        case 2:
                            data.IeC = shieldCurrent.Value;
                            data.IgC = ratedCurrent.Value;
                            data.TeC = averageShield[i];
                            data.TgC = averageCore[i];
                            break;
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
        /// Averages the converted history of the last 24 hours for the given address and device,
        /// with a floor of 50, so an average of 30 returns 50 and 120 returns 120. No history or an
        /// error gives null, which makes CalculatePermittableCurrent return null.
        /// </summary>
        private static double? GetAverage(int device, int address)
        {
            try
            {
                var dt = DateTime.Now;
                var shieldCurrents = DataStorageService.Current.GetHistoryConverted((ushort)address, (uint)device,
                    dt.Subtract(TimeSpan.FromDays(1)), dt);
                if (shieldCurrents == null || shieldCurrents.Count == 0) return null;
                var avg = shieldCurrents.Average(v => v.Value);
                if (avg < 50) return 50;
                return avg;
            }
            catch
            {
                return null;
            }
        }
    }
}
