using System;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Pulses of similar form gathered together: their point-wise Sum and Average, the members, and the subset of
    /// the strongest ones.
    /// </summary>
    public interface IPulseGroup
    {
        double[] Sum { get; }
        double[] Average { get; }
        List<IGroupPulse> Items { get; }

        /// <summary>
        /// Type of the pulses the group was made of.
        /// </summary>
        Type ItemType { get; }

        /// <summary>
        /// The members kept by GetPulsesWithHighAmp, when the caller computed them.
        /// </summary>
        IPulseGroup HighAmpPulses { get; set; }

        /// <summary>
        /// An amplitude the caller worked out for the group; NaN until set.
        /// </summary>
        double CalculatedAmp { get; set; }

        /// <summary>
        /// Sampling period of the forms.
        /// </summary>
        double Dt { get; }

        /// <summary>
        /// What the group stands for: its first member.
        /// </summary>
        object Source { get; }

        void Accumulate(IGroupPulse pulse);

        /// <summary>
        /// The members whose amplitude (by unipolarAmpSelector) is at least threshold times the largest one.
        /// </summary>
        IPulseGroup GetPulsesWithHighAmp(Func<IGroupPulse, double> unipolarAmpSelector, double threshold = 0.2);
    }
}
