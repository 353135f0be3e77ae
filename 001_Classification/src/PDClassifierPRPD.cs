/*
 * Non-cascade classifier on PRPD features whose network has a first hidden layer of vlen+10
 * neurons, seven further hidden layers of 16 and one output per class; the activation function is
 * whatever the caller passes in.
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
    public class PDClassifierPRPD : PDClassifier
    {
        protected override ActivationNetwork GetNetwork(int vlen, int classcount, IActivationFunction function)
        {
            return new ActivationNetwork(function, vlen, vlen+10, 16, 16, 16, 16, 16,16,16, classcount);
        }

        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeaturePRPD();
    }
}
