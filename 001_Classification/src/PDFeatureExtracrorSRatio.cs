/*
 * Extractor whose spectrum features are the five ratio values from GetSpectrumVector(true) instead
 * of scaled component magnitudes; the ratios are not normalized.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Asqr;

namespace Classification
{
    class PDFeatureExtracrorSRatio : PDFeatureExtracror
    {

        protected override void GetSpectrum(PDFeatureExtracror.FeatureExtractorResult result, TransferMatrix unipolar)
        {
            result.Spectrum = PDProcessor50100.ProcessMatrix(unipolar.Matrix, 50, 0.3);
            result.GetSpectrumVector(true);
        }
    }
}
