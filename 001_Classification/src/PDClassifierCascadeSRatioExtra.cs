/*
 * Cascade classifier identical to the base cascade except that features come from the SRatio
 * extractor that also prepends the AvgToMax and Density scalars.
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
    public class PDClassifierCascadeSRatioExtra : PDClassifierCascade
    {
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatioExtra();
    }
}
