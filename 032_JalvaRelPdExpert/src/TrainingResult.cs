/*
 * Holds the classifier settings of a training result, new settings by default.
 */
namespace JalvaRel.PdExpert
{
    public class TrainingResult
    {
        public ClassifierSettings Settings { get; set; } = new ClassifierSettings();
    }
}
