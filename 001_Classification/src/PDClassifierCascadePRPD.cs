/*
 * Cascade classifier on PRPD features that handles one stage differently: a stage whose
 * CascadeClassesIndex holds exactly one key, "6 - external disturbance", gets a shorter network
 * and only the first eight feature values. Every other stage uses a deeper network and the base
 * feature selection.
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
    public class PDClassifierCascadePRPD : PDClassifierCascade
    {
        protected override ActivationNetwork GetNetwork(int vlen, int classcount, BipolarSigmoidFunction function, CascadeSettings settings)
        {
            // Both networks take vlen inputs, a first hidden layer of vlen+10 neurons and
            // classcount outputs; the special stage has two 16-neuron hidden layers after that,
            // the others five.
            if (settings.CascadeClassesIndex.Count == 1 && settings.CascadeClassesIndex.ContainsKey("6 - external disturbance")) return new ActivationNetwork(function, vlen, vlen + 10, 16, 16, classcount);
            else return new ActivationNetwork(function, vlen, vlen + 10, 16, 16,16,16,16, classcount);
        }

        protected override double[] FeaturesForClass(double[] source, CascadeSettings settings)
        {
            if (settings.CascadeClassesIndex.Count == 1 && settings.CascadeClassesIndex.ContainsKey("6 - external disturbance"))
            {
                // source must hold at least eight values or this copy throws.
                var result = new double[8];
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] = source[i];
                }

                return result;
            }

            return base.FeaturesForClass(source, settings);
        }

        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeaturePRPD();
    }
}
