/*
 * Support vector machine classifiers that turn a TransferMatrix into a ClassificationResult. Each
 * classifier runs the matrix through its feature extractor and scores the vector with an Accord
 * MultilabelSupportVectorMachine<Gaussian>, which Init loads from the settings' bytes. The
 * SVMPDClassifier subclasses differ only in the extractor they use. SVMPDClassifierCascade first
 * lets a two-class machine choose between the "6 - external disturbance" class and the rest, and
 * only then scores the other classes with the multiclass machine. Init must run before
 * classifying; until then GetClass returns null.
 */
using Accord.IO;
using Accord.MachineLearning.VectorMachines;
using Accord.Statistics.Kernels;
using JalvaRel.PdExpert;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Classification
{
    public interface IAbortable
    {
        bool IsAborted { get; set; }
    }

    public class SVMPDClassifier : IPdClassifier
    {
        /// <summary>
        /// Keyed by class id. Init keeps the first mapping for each id.
        /// </summary>
        public  Dictionary<int, ClassMapping> CurrentMappings { get; } = new Dictionary<int, ClassMapping>();

        public bool AutoComplexity { get; set; } = true;
        public virtual double Complexity { get; set; } = 10000;
        /// <summary>
        /// Virtual so that subclasses can swap the extractor and keep the rest of the pipeline.
        /// </summary>
        internal virtual IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatioExtra();

        /// <summary>
        /// Returns the same vector that PrpdClass would pass to GetClass.
        /// </summary>
        public double[] CalculateVector (TransferMatrix matrix)
        {
            var props = FeatureExtracror.GetFeatures(matrix);
            return props.GetVector(FeatureExtracror);
        }

        public MultilabelSupportVectorMachine<Gaussian> Svm
        {
            get;
            private set;
        }

        /// <summary>
        /// The mappings are rebuilt every time. The machine is loaded only when ProcessorType
        /// contains that text; otherwise Svm keeps its earlier value.
        /// </summary>
        public void Init(ClassifierSettings settings)
        {
            CurrentMappings.Clear();
            foreach (var mapping in settings.ClassNameMappings)
            {
                if (CurrentMappings.ContainsKey(mapping.Class)) { continue; }
                CurrentMappings.Add(mapping.Class, mapping);
            }
            if (settings.ProcessorType.Contains("MultilabelSupportVectorMachine"))
            {
                using (var st = new MemoryStream(settings.Processor))
                { Svm = Serializer.Load<MultilabelSupportVectorMachine<Gaussian>>(st); }
            }
        }

        public ClassificationResult PrpdClass(TransferMatrix matrix)
        {
            var prop = FeatureExtracror.GetFeatures(matrix);
            if (prop == null) { return null; }
            return GetClass(prop.GetVector(FeatureExtracror));
        }

        /// <summary>
        /// Returns null for an id that has no mapping.
        /// </summary>
        private ClassMapping GetTag(int classId)
        {
            CurrentMappings.TryGetValue(classId, out ClassMapping tag);
            return tag;
        }

        /// <summary>
        /// Each mapped class id is used as an output index of the machine. The entry with the
        /// largest absolute score wins: for scores 0.2, 0.7 and 0.1 it picks 0.7. AllClasses keeps
        /// every score.
        /// </summary>
        public ClassificationResult GetClass(double[] inputVector)
        {
            if (Svm == null) { return null; }
            var result = new ClassificationResult();

            foreach (var map in CurrentMappings)
            {
                var score = Svm.Probability(inputVector, map.Key);
                result.AllClasses.Add(new ClassificationResult() { Mapping = GetTag(map.Key), Value = score });
            }

            var selected = result.AllClasses.OrderByDescending((ClassificationResult r) => Math.Abs(r.Value)).FirstOrDefault();

            // An all-zero vector skips the scores and maps to the mapping named "6 - external
            // disturbance" with value 1, or to null if there is none. An empty vector also passes
            // this test.
            if (inputVector.All((i) => i == 0))
            {
                result.Mapping = CurrentMappings.Select((i) => i.Value).Where(m => m.Name == "6 - external disturbance").FirstOrDefault();
                result.Value = 1;
            }
            else
            {
                result.Mapping = selected.Mapping;
                result.Value = selected.Value;
            }

            return result;
        }


        /// <summary>
        /// Builds one-hot rows: classes [2, 0] with count 3 give [0,0,1] and [1,0,0]. Every class
        /// must be below count.
        /// </summary>
        private static double[][] GetOutput(int[] classes, int count)
        {
            double[][] array = new double[classes.Length][];

            for (int i = 0; i < classes.Length; i++)
            {
                array[i] = new double[count];
                array[i][classes[i]] = 1;
            }

            return array;
        }

        public TrainingResult Training(ClassifierSettings currentSettings,
            IEnumerable<ClassInfo> result,
            ref bool abort,
            Action<double> errorInvoker,
            double eps)
        {
            return null;
        }

        public TestingResult Testing(TrainingResult trainingresult, IEnumerable<ClassInfo> classInfo)
        {
            return null;
        }
    }

    /// <summary>
    /// Differs from the base only by using the long-spectrum extractor.
    /// </summary>
    public class SVMPDClassifierLongSpectrum : SVMPDClassifier
    {
        public override double Complexity { get => base.Complexity; set => base.Complexity = value; }
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorLongSpectrum();
    }

    public class SVMPDClassifierUnsorted : SVMPDClassifier
    {
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorUnsortedLong();
    }

    public enum ClassInfoProviderOption { AllData, TrainingData }

    public interface IProgress
    {
        event OperationProviderEventHandler Progress;
        event EventHandler Done;
    }

    public delegate void OperationProviderEventHandler(object sender, OperationProviderEventArgs e);

    public interface IClassInfoProvider : IProgress
    {
        Task Unmark(ClassInfoProviderContext context, string sourcePath, Action secondStage);
        Task RearrangeData(ClassInfoProviderContext context, string sourcePath, string targetPath, Action secondStage);
        Task<object> Display(IClassInfoGroup group, IClassifier classifier, object currentControl);
        int CalculateParameter(IClassifier classifier, IClassInfoGroup group, ClassifierSettings settings);
        IEnumerable<IClassInfoGroup> GetClassInfoGroups(ClassInfoProviderContext context);
        Task AutoMark(ClassInfoProviderContext context);

        string Name { get; }
    }

    public interface IClassInfoGroup
    {
        List<ClassInfo> Classes { get; }
        string Args { get; }
        string Title { get; }
        int Type { get; }
        int Parameter { get; set; }
    }

    internal interface IClassifierExtractor : IClassifier
    {
        IFeatureExtracror FeatureExtracror { get; }
    }

    /// <summary>
    /// ProductCheck calls this with PublicApiKey.Key, the assembled message and the signature
    /// bytes.
    /// </summary>
    public interface IDSAVerify
    {
        bool VerifyData(byte[] publickey, byte[] message, byte[] signature);
    }

    internal interface IFeatureExtracror
    {
        IFeatureExtracrorResult GetFeatures(TransferMatrix prpd);

    }


    internal interface IFeatureExtracrorResult
    {
        double[] GetVector(IFeatureExtracror extractor);
    }

    internal class SVMPDClassifierUnsortedManual : SVMPDClassifier
    {
        internal override IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorUnsorted();
    }

    /// <summary>
    /// Runs in two stages. Svm2Class decides whether the input is the disturbance class, and only
    /// if it is not does Svm rank the remaining classes.
    /// </summary>
    public class SVMPDClassifierCascade : IPdClassifier
    {
        public  Dictionary<int, ClassMapping> CurrentMappings { get; } = new Dictionary<int, ClassMapping>();

        public virtual int Complexity
        {
            get => 10000;
        }
        internal virtual IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorSRatioExtra();

        public double[] CalculateVector(TransferMatrix matrix)
        {
            var props = FeatureExtracror.GetFeatures(matrix);
            return props.GetVector(FeatureExtracror);
        }

        public MultilabelSupportVectorMachine<Gaussian> Svm
        {
            get;
            private set;
        }

        public MultilabelSupportVectorMachine<Gaussian> Svm2Class { get; private set; }

        public void Init(ClassifierSettings settings)
        {
            CurrentMappings.Clear();
            foreach (var mapping in settings.ClassNameMappings)
            {
                if (CurrentMappings.ContainsKey(mapping.Class)) { continue; }
                CurrentMappings.Add(mapping.Class, mapping);
            }
            if (settings.ProcessorType.Contains("MultilabelSupportVectorMachine"))
            {
                // Here Processor holds serialized SVMPDClassifierCascadeSettings that wrap both
                // machines, not a bare machine as in SVMPDClassifier. Settings written for one
                // class cannot be read by the other.
                var trainigSettings = SVMPDClassifierCascadeSettings.FromByteArray(settings.Processor);

                using (var st = new MemoryStream(trainigSettings.Multiclass))
                { Svm = Serializer.Load<MultilabelSupportVectorMachine<Gaussian>>(st); }

                using (var st = new MemoryStream(trainigSettings.TwoClass))
                { Svm2Class = Serializer.Load<MultilabelSupportVectorMachine<Gaussian>>(st); }
            }
        }

        public ClassificationResult PrpdClass(TransferMatrix matrix)
        {
            var prop = FeatureExtracror.GetFeatures(matrix);
            if (prop == null) { return null; }
            return GetClass(prop.GetVector(FeatureExtracror));
        }

        private ClassMapping GetTag(int classId)
        {
            CurrentMappings.TryGetValue(classId, out ClassMapping tag);
            return tag;
        }

        public ClassificationResult GetClass(double[] inputVector)
        {
            // Returns null until both machines are loaded.
            if (Svm == null || Svm2Class == null) { return null; }

            var result = new ClassificationResult();

            var background = Svm2Class.Probability(inputVector, 0);
            var training = Svm2Class.Probability(inputVector, 1);

            // Output 0 must strictly beat output 1. With 0.8 against 0.2, the multiclass machine
            // scores every class except the disturbance class. A tie goes to the disturbance
            // branch.
            if (background > training)
            {
                foreach (var map in CurrentMappings.Where((m) => m.Value.Name != "6 - external disturbance"))
                {
                    var score = Svm.Probability(inputVector, map.Key);
                    result.AllClasses.Add(new ClassificationResult() { Mapping = GetTag(map.Key), Value = score });
                }
            }
            else
            {
                // If no mapping has that name, FirstOrDefault yields a default pair, so Mapping is
                // null. The value is output 1's probability.
                result.AllClasses.Add(new ClassificationResult()
                { Mapping = CurrentMappings.Where(m => m.Value.Name == "6 - external disturbance").FirstOrDefault().Value, Value = training }
                );
            }

            var selected = result.AllClasses.OrderByDescending((ClassificationResult r) => Math.Abs(r.Value)).FirstOrDefault();

            result.Mapping = selected.Mapping;
            result.Value = selected.Value;

            return result;
        }


        private static double[][] GetOutput(int[] classes, int count)
        {
            double[][] array = new double[classes.Length][];

            for (int i = 0; i < classes.Length; i++)
            {
                array[i] = new double[count];
                array[i][classes[i]] = 1;
            }

            return array;
        }


        private MultilabelSupportVectorMachine<Gaussian> TrainingOne(IEnumerable<ClassInfo> result, Dictionary<string, int> mappings, string special)
        {
            return null;
        }


        public TrainingResult Training(ClassifierSettings currentSettings,
            IEnumerable<ClassInfo> result,
            ref bool abort,
            Action<double> errorInvoker,
            double eps)
        {  return null;  }

        /// <summary>
        /// Builds a fresh cascade from the trained settings, so Init reloads both machines. It then
        /// leaves the error counting to ClassifierTools, passing the disturbance class name.
        /// </summary>
        public TestingResult Testing(TrainingResult trainingresult, IEnumerable<ClassInfo> classInfo)
        {
            IClassifier classifier = new SVMPDClassifierCascade();
            classifier.Init(trainingresult.Settings);
            return ClassifierTools.CalculateTestErrors(classifier, trainingresult, classInfo, "6 - external disturbance");
        }
    }

    /// <summary>
    /// Stores both machines in one byte array: the object is serialized to a string and encoded as
    /// UTF-8. FromByteArray reverses the two steps.
    /// </summary>
    public class SVMPDClassifierCascadeSettings
    {
        public byte[] Multiclass { get; set; }

        public byte[] TwoClass { get; set; }

        public byte[] ToByteArray()
        {
            return System.Text.Encoding.UTF8.GetBytes(netExtensionLib.Xml.SerializationExtension.StringSerializeAs(this));
        }

        public static SVMPDClassifierCascadeSettings FromByteArray(byte[] data)
        {
            return netExtensionLib.Xml.SerializationExtension.StringDeserializeAs<SVMPDClassifierCascadeSettings>(System.Text.Encoding.UTF8.GetString(data));
        }
    }
}
