using Accord.Neuro;
using Accord.Neuro.Learning;
using Accord.Statistics;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.PdExpert.Data;
using static JalvaRel.PdExpert.PdExpertExtensions;
using static JalvaRel.PdExpert.PDMatrix;
using static JalvaRel.PdExpert.TransferMatrix;
using static JalvaRel.PdExpert.PdBitmap;
using static JalvaRel.PdExpert.PdExpertExtensions.Serialization;
using JalvaRel.PdExpert.Classification;

namespace Classification
{
    /// <summary>
    /// Cascade classifier built on the spectrum-ratio feature set.
    /// </summary>
    public class PDClassifierCascadeSRatio : PDClassifierCascade
    {
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatio();
    }
}
