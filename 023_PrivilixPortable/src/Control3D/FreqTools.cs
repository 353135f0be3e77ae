/*
 * Filters complex pulses to those usable and falling inside a window centred on a value.
 */
using System;
using System.Collections.Generic;
using JalvaRel.Data;
using System.Collections;
using static JalvaRel.Data.Extensions;

namespace Privilix.Portable.Control3D
{
    static class FreqTools
    {
        public static IEnumerable<IComplexPulse> Filter(this IEnumerable<IComplexPulse> pulses, double w, double cnt, Func<IComplexPulse, double> selector)
        {
            // The window is inclusive. With w 10 and cnt 100, values from 95 to 105 pass, and a
            // NaN value also passes because both comparisons are false.
            var min = cnt - w / 2;
            var max = cnt + w / 2;
            foreach (var p in pulses)
            {
                if (p.CanUsePulse())
                {
                    var val = selector(p);
                    if (!(val < min) && !(val > max))
                    {
                        yield return p;
                    }
                }
            }
        }
    }
}
