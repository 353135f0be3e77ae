using System;
using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A classifier of PRPD patterns that can be trained on labelled examples and test itself.
    /// </summary>
    public interface IPdClassifier : IClassifier
    {
        ClassificationResult PrpdClass(TransferMatrix matrix);
        double[] CalculateVector(TransferMatrix matrix);
        TrainingResult Training(ClassifierSettings currentSettings, IEnumerable<ClassInfo> result, ref bool abort, Action<double> errorInvoker, double eps);
        TestingResult Testing(TrainingResult trainingresult, IEnumerable<ClassInfo> classInfo);
    }
}
