/*
 * Classifier contract: Init takes settings, and GetClass maps an input vector to a result.
 */
namespace JalvaRel.PdExpert
{
    public interface IClassifier
    {
        void Init(ClassifierSettings settings);
        ClassificationResult GetClass(double[] inputVector);
    }
}
