/*
 * Turns bushing measurements into one alarm factor per channel. It runs only when subsystem 13 has
 * a non-empty output, and for each channel enabled there it reads unbalance, threshold, trend,
 * capacitance, loss and temperature values from subsystems 13 to 17 through the CV extension. When
 * every read succeeds, it starts the factor at 1, subtracts penalties for unbalance, trend and
 * temperature, and stores the result in the shared context under BUSHING.
 */
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    class BushingAlarmFactorProcessor : BaseAlatmFactorProcessor
    {
        #region BaseAlatmFactorProcessor

        public override string Key
        {
            get { return "BUSHING"; }
        }

        public override int Oder
        {
            get { return 3; }
        }

        public override bool CanBeUsedForSubsystem(long subsystemId)
        {
            // Accepts external IDs 13 through 17 inclusive, the same five subsystems Process reads
            // from.
            if (subsystemId>12 && subsystemId < 18)
            {
                return true;
            }
            return false;
        }

        public override void Process(IEnumerable<MOutput> output, AlarmFactorContext context)

        {
            // Only the first non-empty output of subsystem 13 drives the loop; without one the
            // context is left unchanged.
            MOutput outputBushing = output.FirstOrDefault(i => !i.IsEmpty && i.Input.Subsystem.ExternalId == 13);

            if (outputBushing == null)
            {
                return;
            }

            foreach (uint channel in outputBushing.Input.EnabledChannels)
            {
                double unbalance, unbalanceWarning, unbalanceAlarm, unbalanceTrend, unbalanceTrendThreshold, c1CalcA, c1CalcB, c1CalcC, c1BaseA, c1BaseB, c1BaseC,
                    tgDeltaCalcA, tgDeltaCalcB, tgDeltaCalcC, tgDeltaBaseA, tgDeltaBaseB, tgDeltaBaseC, tempFactor, tempFactorThreshold;

                // The reads are chained with &&, so the first missing value ends the chain and
                // that channel gets no state at all, not a partial factor.
                if (output.CV(13, channel, "UNBALANCE", out unbalance) &&
                output.CV(13, channel, "UNBALANCE_WARNING_THRESHOLD", out unbalanceWarning) &&
                output.CV(13, channel, "UNBALANCE_ALARM_THRESHOLD", out unbalanceAlarm) &&
                output.CV(14, channel, "UNBALANCE_TREND", out unbalanceTrend) &&
                output.CV(14, channel, "UNBALANCE_TREND_THRESHOLD", out unbalanceTrendThreshold) &&
                output.CV(15, channel, "C1_CALC_A", out c1CalcA) &&
                output.CV(15, channel, "C1_CALC_B", out c1CalcB) &&
                output.CV(15, channel, "C1_CALC_C", out c1CalcC) &&
                output.CV(15, channel, "C1_BASE_A", out c1BaseA) &&
                output.CV(15, channel, "C1_BASE_B", out c1BaseB) &&
                output.CV(15, channel, "C1_BASE_C", out c1BaseC) &&
                output.CV(16, channel, "TG_DELTA_CALC_A", out tgDeltaCalcA) &&
                output.CV(16, channel, "TG_DELTA_CALC_B", out tgDeltaCalcB) &&
                output.CV(16, channel, "TG_DELTA_CALC_C", out tgDeltaCalcC) &&
                output.CV(16, channel, "TG_DELTA_BASE_A", out tgDeltaBaseA) &&
                output.CV(16, channel, "TG_DELTA_BASE_B", out tgDeltaBaseB) &&
                output.CV(16, channel, "TG_DELTA_BASE_A", out tgDeltaBaseC) &&
                output.CV(17, channel, "TEMP_FACTOR", out tempFactor) &&
                output.CV(17, channel, "TEMP_FACTOR_THRESHOLD", out tempFactorThreshold))
                {
                    GetDistinction(c1CalcA, c1BaseA);
                    GetDistinction(c1CalcB, c1BaseB);
                    GetDistinction(c1CalcC, c1BaseC);

                    double factorValue = 1;

                    // Crossing the alarm threshold costs more than crossing the warning one.
                    // Example: unbalance 3, warning 1, alarm 2 gives 0.9 - 0.2 * 1.5 = 0.6, while
                    // unbalance 1.5 gives 1 - 0.1 * 1.5 = 0.85. Nothing bounds the value from
                    // below here.
                    if(unbalance > unbalanceAlarm)
                    {
                        factorValue = 0.9-0.2*(unbalance / unbalanceAlarm);
                    }
                    else if (unbalance > unbalanceWarning)
                    {
                        factorValue = 1 - 0.1 * (unbalance / unbalanceWarning);
                    }
                    // Trend and temperature each subtract at most 0.1. Continuing the 0.6 example,
                    // trend 0.5 over threshold 1 takes 0.05, and temperature 2 over 1 is capped at
                    // 0.1, leaving 0.45.
                    var trendFactor = Math.Min(0.1, 0.1 * (unbalanceTrend / unbalanceTrendThreshold));
                    var tempFactorFactor = Math.Min(0.1, 0.1 * (tempFactor / tempFactorThreshold));
                    factorValue -= trendFactor;
                    factorValue -= tempFactorFactor;
                    
                    context.SetState(Key, channel, factorValue);
                    context.EntryCount++;
                }
            }
        }

        /// <summary>
        /// Percentage by which the base value falls short of the calculated one: calc 110 and base
        /// 100 give (1 - 100/110) * 100 ≈ 9.09.
        /// </summary>
        public static double GetDistinction(double calcVal, double baseVal)
        {
            return (1 - baseVal / calcVal)*100;
        }
        #endregion
    }

    static class BushingAlarmFactorProcessorTools
    {
        /// <summary>
        /// Reads one channel's variable from the first non-empty output with the given subsystem
        /// ID. It returns false with result 0 when there is no such output, the value is null, or
        /// anything throws, so calls can be chained without guards.
        /// </summary>
        public static bool CV(this IEnumerable<MOutput> output, int id, uint channel, string variable, out double result)
        {
            result = 0;
            try
            {
                MOutput outputBushing = output.FirstOrDefault(i => !i.IsEmpty && i.Input.Subsystem.ExternalId == id);
                if (outputBushing == null)
                {
                    return false;
                }
                ISignalValueAddress value = outputBushing.Input.CurrentValue(variable, channel);
                if(value!=null)
                {
                    result = value.Value;
                    return true;
                }
                return false;
            }
            catch 
            {
                return false;
            }
        }
    }
}
