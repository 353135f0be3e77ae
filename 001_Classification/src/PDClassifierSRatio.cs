/*
 * Non-cascade classifier that replaces the activation with a unipolar SigmoidFunction, builds a
 * shallow network with two hidden layers and reads features from the SRatioExtra extractor.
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
    public class PDClassifierSRatio : PDClassifier
    {
        protected override IActivationFunction GetActivationFunction()
        {
            return new SigmoidFunction();
        }
        protected override ActivationNetwork GetNetwork(int vlen, int classcount, IActivationFunction function)
        {
            // Hidden sizes scale with the input and class counts: for 7 inputs and 4 classes the
            // layers hold 42 and 8 neurons, then 4 outputs.
            return new ActivationNetwork(function, vlen, vlen*6, classcount*2, classcount);
        }

        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatioExtra();
    }
}
