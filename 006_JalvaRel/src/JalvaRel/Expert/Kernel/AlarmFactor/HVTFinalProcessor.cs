/*
 * Merges per-subsystem alarm factors from several contexts into one overall factor keyed HVT.
 * Factors whose key is in AvailableInput are grouped and averaged per key. The groups are then
 * weighted by order, averaged again and clamped to [0,1]. One new context is returned per distinct
 * device key, carrying that value on channel 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    class HVTFinalProcessor : IFinalAlarmFactor
    {
        #region IFinalAlarmFactor
        public string Key
        {
            get { return "HVT"; }
        }

        public string[] AvailableInput { get; } = new string[] { "OIL", "PD", "BUSHING", "H20" };

        public List<AlarmFactorContext> Process(List<AlarmFactorContext> input, uint objectId, DateTime time, Func<string, int> orderSelector)
        {
            List<AlarmFactorContext> result = new List<AlarmFactorContext>();

            List<FactorResult> results = new List<FactorResult>();
            List<long> devKeys = new List<long>();

            // Each group gives the mean of its items' MostDangerous values and the order
            // orderSelector returns for its key.
            foreach (var group in input.SelectMany(i => i.AlarmFactors.Values).Where(i => AvailableInput.Contains(i.Key)).GroupBy(i => i.Key))
            {
                results.Add(new FactorResult(group.Average(g => g.MostDangerous()), orderSelector(group.Key)));
                devKeys.AddRange(group.Select(g => g.Owner.DeviceKey));
            }

            if(results.Count == 0)
            {
                return result;
            }

            var power = 3d;
            // The lowest order gets weight 3, the next 2 and every other 1. Example: OIL 0.8, H20
            // 0.5, BUSHING 0.6 and PD 1.0 with orders 1, 2, 3 and 5 give (2.4 + 1.0 + 0.6 + 1.0) /
            // 7 ≈ 0.714.
            foreach (var factor in results.OrderBy(f=>f.InitialOrder))
            {
                factor.Power = Math.Max(1, power);
                power -= 1;
            }

            double returnResult = 0;
            double totalPower = 0;


            foreach (var value in results)
            {
                returnResult += value.Factor * value.Power;
                totalPower += value.Power;
            }
            // totalPower is at least 1 here, because results is non-empty and every weight is at
            // least 1.
            returnResult /= totalPower;
            if (returnResult < 0) returnResult = 0;
            if (returnResult > 1) returnResult = 1;

            foreach (var key in devKeys.Distinct())
            {
                var alert = new AlarmFactorContext(time, objectId, key);
                alert.SetState(Key, 0, returnResult);
                result.Add(alert);
            }

            return result;
        }
        #endregion


        private class FactorResult
        {
            public FactorResult(double factor, int initialOrder)
            {
                Factor = factor;
                InitialOrder = initialOrder;
            }

            public double Factor { get; }

            public int InitialOrder { get; }

            public double Power { get; set; }
        }
    }
}
