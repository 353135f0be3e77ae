/*
 * Base extractor with sorting turned off, so histograms keep their phase order.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Asqr;

namespace Classification
{
    class PDFeatureExtracrorUnsorted : PDFeatureExtracror
    {
        protected override bool Sort => false;
    }
}
