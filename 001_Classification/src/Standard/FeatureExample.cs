/*
 * Loads a saved measurement from a file, takes one channel's matrix, and runs it through
 * TestExtractor. Along the way it keeps the intermediate results as properties: four
 * distributions, six chosen spectrum entries and the full feature vector. TestExtractor is
 * PDFeatureExtracrorLongSpectrum with Sort overridden to false.
 */
using Classification;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib;
using netExtensionLib.Xml;
using System.Linq;

namespace Classification.Standard
{
    public class FeatureExample
    {
        public FeatureExample(string fileName, int channel)
        {
            Measurement = fileName.FileDeserializeAs<JalvaRel.Data.CommonDataModel.DeviceMeasurement>();
            Data = DefaultHandlers.Items.GetSignals(Measurement.DeviceType, Measurement.Blocks);
            // The channel argument is 1-based while the matrices are 0-based, so channel 1 picks
            // Channel 0.
            var matrix = Data.Matrix.FirstOrDefault(i => i.Channel == channel - 1);
            var tm = TransferMatrix.Convert(matrix, 256, 128, true);
            TM = tm;
            // This is an as-cast. If the extractor returns another result type, Result is null and
            // the lines below throw.
            Result = Extractor.GetFeatures(tm) as PDFeatureExtracror.FeatureExtractorResult;
            // FirstOrDefault gives null when a distribution type is missing, and reading
            // Distrubution then throws.
            PhaseCount = Result.Distributions.FirstOrDefault((d) => d.Type == PDFeatureExtracror.DistributionType.PhaseCount).Distrubution;
            AmpCount = Result.Distributions.FirstOrDefault((d) => d.Type == PDFeatureExtracror.DistributionType.AmpCount).Distrubution;
            PhaseEnergy = Result.Distributions.FirstOrDefault((d) => d.Type == PDFeatureExtracror.DistributionType.PhaseEnergy).Distrubution;
            PhaseAmp = Result.Distributions.FirstOrDefault((d) => d.Type == PDFeatureExtracror.DistributionType.PhaseAmp).Distrubution;
            // Takes every fourth entry starting at index 2: 2, 6, 10, 14, 18 and 22.
            // SpectrumVector therefore needs at least 23 entries.
            Spectrum = new double[]
            {
                Result.SpectrumVector[2],
                Result.SpectrumVector[6],
                Result.SpectrumVector[10],
                Result.SpectrumVector[14],
                Result.SpectrumVector[18],
                Result.SpectrumVector[22],
            };
            V =  Result.GetVector(Extractor);
        }

        internal PDFeatureExtracror.FeatureExtractorResult Result { get; }

        /// <summary>
        /// The property initializer runs before the constructor body, so Extractor is ready when
        /// the constructor uses it.
        /// </summary>
        internal PDFeatureExtracrorLongSpectrum Extractor { get; } =  new TestExtractor();

        public TransferMatrix TM { get; }

        public double[] V { get; set; }

        public double[] PhaseCount { get; set; }
        public double[] AmpCount { get; set; }
        public double[] PhaseEnergy { get; set; }

        public double[] PhaseAmp { get; set; }

        public double[] Spectrum { get; set; }

        public IPdDevice<IComplexPulse> Data { get; }
        public JalvaRel.Data.CommonDataModel.DeviceMeasurement Measurement { get; }
    }

    internal class TestExtractor : PDFeatureExtracrorLongSpectrum
    {
        /// <summary>
        /// Everything else is inherited unchanged from PDFeatureExtracrorLongSpectrum.
        /// </summary>
        protected override bool Sort => false;
    }
}
