/*
 * Cascade classifier that keeps all base cascade behaviour and only swaps in the SRatio extractor,
 * whose spectrum part is five unnormalized ratios.
 */
using Accord.Neuro;
using Accord.Neuro.Learning;
using Accord.Statistics;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using static JalvaRel.PdExpert.PdExpertExtensions;
using static JalvaRel.PdExpert.PDMatrix;
using static JalvaRel.PdExpert.TransferMatrix;

namespace Classification
{
    public class PDClassifierCascadeSRatio : PDClassifierCascade
    {
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatio();
    }
}
