using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    public static class ClassifierTools
    {
        /// <summary>
        /// Classifies every example and counts the wrong answers. specialClass is the class that
        /// means "no defect": defects taken for it are missed defects, and the reverse false defects.
        /// </summary>
        public static TestingResult CalculateTestErrors(IClassifier classifier, TrainingResult training, IEnumerable<ClassInfo> classInfo, string specialClass)
        {
            var result = new TestingResult();
            foreach (var info in classInfo)
            {
                result.Count++;
                var actual = classifier.GetClass(info.Features)?.Mapping?.Name;
                if (actual == info.ClassName)
                    continue;
                result.Errors++;
                if (actual == specialClass)
                    result.MissedDefects++;
                else if (info.ClassName == specialClass)
                    result.FalseDefects++;
            }
            return result;
        }
    }
}
