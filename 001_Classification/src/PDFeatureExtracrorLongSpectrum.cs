/*
 * Extractor based on SRatioExtra whose spectrum features are the 48 Source entries from index 2 to
 * 49, scaled to 0..1, instead of five ratios; Source must hold at least 50 entries or the copy
 * throws.
 */
using System;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Asqr;

namespace Classification
{
    class PDFeatureExtracrorLongSpectrum : PDFeatureExtracrorSRatioExtra
    {
        protected override void GetSpectrum(PDFeatureExtracror.FeatureExtractorResult result, TransferMatrix unipolar)
        {
            result.Spectrum = PDProcessor50100.ProcessMatrix(unipolar.Matrix, 50, 0.3);
            var temp = new double[48];
            Array.Copy(result.Spectrum.Source, 2, temp, 0, temp.Length);
            Normalize(temp);
            result.SpectrumVector = temp;
        }
    }
}
