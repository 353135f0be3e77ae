/*
 * Classifies partial discharges with a single Accord.Neuro network. The feature extractor turns a
 * TransferMatrix into a vector, the network gives one output per class, and the largest output
 * picks the class, translated through CurrentMappings. Init must run before classification: it
 * fills the mappings and loads the network from the serialized bytes in the settings. Training
 * numbers the classes in order of first appearance and trains with resilient backpropagation until
 * the error drops to eps or abort is set. It then stores both mappings and network in the returned
 * settings, which Testing loads into a fresh classifier.
 */
using Accord.MachineLearning;
using Accord.Neuro;
using Accord.Neuro.Learning;
using JalvaRel.PdExpert;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Classification
{
    public class PDClassifier : IPdClassifier
    {
        /// <summary>
        /// Получить вектор входных признаков
        /// </summary>
        /// <param name="matrix"></param>
        public double[] CalculateVector(TransferMatrix matrix)
        {
            IFeatureExtracrorResult definition = FeatureExtracror.GetFeatures(matrix);
            return definition.GetVector(FeatureExtracror);
        }
        /// <summary>
        /// Set only by Init, and only when the stored processor type is ActivationNetwork.
        /// </summary>
        public Network Network { get; private set; }

        /// <summary>
        /// Virtual, so a subclass can swap the extractor; vectors given to GetClass must match what
        /// this extractor produces.
        /// </summary>
        internal virtual IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracrorUnsorted();
        public Dictionary<int, ClassMapping> CurrentMappings { get; } = new Dictionary<int, ClassMapping>();

        /// <summary>
        /// Инициализация классификатора
        /// </summary>
        /// <param name="settings"></param>
        public void Init(ClassifierSettings settings)
        {
            // Cleared first so that calling Init again does not mix in mappings from earlier
            // settings.
            CurrentMappings.Clear();

            foreach (var c in settings.ClassNameMappings)
            {
                // The first mapping seen for a class id wins; later entries with the same id are
                // skipped.
                if (CurrentMappings.ContainsKey(c.Class))
                    continue;
                CurrentMappings.Add(c.Class, c);
            }

            // The type name check guards deserialization: any other processor type leaves Network
            // unchanged, null on a fresh instance.
            if (typeof(ActivationNetwork).FullName == settings.ProcessorType)
            {
                using (var memstream = new MemoryStream(settings.Processor))
                {
                    Network = Network.Load(memstream);
                }

            }

        }

        private static double[] GetAverageAnswer(ConcurrentBag<double[]> data)
        {
            double[] result = null;
            int count = data.Count;
            foreach (var array in data)
            {
                if (result == null)
                    result = array;
                else
                {
                    for (int i = 0; i < array.Length; i++)
                        result[i] += array[i];
                }
            }
            for (int i = 0; i < result.Length; i++)
                result[i] /= count;
            return result;
        }

        /// <summary>
        /// Классификация частичных разрядов
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public ClassificationResult PrpdClass(TransferMatrix matrix)
        {
            IFeatureExtracrorResult definition = FeatureExtracror.GetFeatures(matrix);
            // A null feature result means the matrix gave nothing usable; the caller gets null
            // instead of a result.
            if (definition == null)
                return null;
            double[] input = definition.GetVector(FeatureExtracror);
            return GetClass(input);
        }

        /// <summary>
        /// Возвращается название для указанного типа ЧР
        /// </summary>
        /// <param name="classId"></param>
        /// <returns></returns>
        ClassMapping GetTag(int classId)
        {
            ClassMapping result;
            // TryGetValue leaves result null for an unmapped index, so Mapping in a result can be
            // null.
            CurrentMappings.TryGetValue(classId, out result);
            return result;
        }

        /// <summary>
        /// Возвращает тип ЧР по указанному вектору.
        /// </summary>
        /// <param name="inputVector"></param>
        /// <returns></returns>
        public ClassificationResult GetClass(double[] inputVector)
        {
            ClassificationResult result = new ClassificationResult();
            double[] answer = Network.Compute(inputVector);
            double max;
            int classIndex;
            // Example: answer [0.1, 0.8, -0.3] gives max 0.8 and classIndex 1, so Mapping is the
            // entry for class id 1.
            max = MaxTo(answer, out classIndex);
            result.Mapping = GetTag(classIndex);
            result.Value = max;
            // AllClasses keeps every raw output in network output order, each with its own
            // mapping, for callers that rank all candidates.
            for (int i = 0; i < answer.Length; i++)
            {
                result.AllClasses.Add(new ClassificationResult()
                {
                    Mapping = GetTag(i),
                    Value = answer[i]
                });
            }
            return result;
        }

        /// <summary>
        /// Builds one-hot targets: classes [0, 2, 1] with count 3 give rows [1,0,0], [0,0,1],
        /// [0,1,0]. Every class index must be below count.
        /// </summary>
        private static double[][] GetOutput(int[] classes, int count)
        {
            double[][] result = new double[classes.Length][];
            for (int i = 0; i < classes.Length; i++)
            {
                result[i] = new double[count];
                result[i][classes[i]] = 1;

            }

            return result;
        }
        /// <summary>
        /// Uses strict greater-than, so on ties the first index wins; an empty array returns
        /// double.MinValue with index 0.
        /// </summary>
        private static double MaxTo(double[] data, out int index)
        {
            index = 0;
            double result = double.MinValue;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > result)
                {
                    result = data[i];
                    index = i;
                }
            }
            return result;
        }

        public TrainingResult Training(ClassifierSettings currentSettings, IEnumerable<ClassInfo> result, ref bool abort, Action<double> errorInvoker, double eps)
        {
            TrainingResult training = new TrainingResult();
            // The sample sequence is enumerated several times (Count, Select, GroupBy), so it must
            // yield the same items in the same order each time.
            int dataCount = result.Count();
            double[][] dataInput = new double[dataCount][];
            int[] dataClasses = new int[dataCount];
            int k = 0;
            var classes = new Dictionary<string, int>();
            int classCount = 0;
            // Indices follow first appearance: names A, B, A, C give A=0, B=1, C=2.
            foreach (var className in result.Select(r => r.ClassName).Distinct())
            {
                classes.Add(className, classCount);
                classCount++;
            }

            // These mappings travel with the trained network so Init can turn output indices back
            // into class names.
            training.Settings.ClassNameMappings.AddRange(classes.Select(m => new ClassMapping() { Class = m.Value, Name = m.Key }));
            // Grouping lays samples out class by class; k keeps dataInput and dataClasses aligned
            // row for row.
            foreach (var classData in result.GroupBy(r => r.ClassName))
            {
                int count = 0;
                foreach (var data in classData)
                {
                    classes.TryGetValue(data.ClassName, out int classIndex);
                    dataInput[k] = data.Features;
                    dataClasses[k] = classIndex;
                    k++;
                    count++;
                }
            }
            // The input width comes from the first sample, so all feature vectors must have the
            // same length.
            int inputRecordCount = dataInput[0].Length;
            // Every sample received an index, so this equals the number of distinct class names
            // and sets the output layer size.
            int outputRecordCount = dataClasses.Distinct().Count();
            double[][] output = GetOutput(dataClasses, outputRecordCount);
            var sigmoidFunction = GetActivationFunction();
            var network = GetNetwork(inputRecordCount, outputRecordCount, sigmoidFunction);
            var nguyenWidrow = new NguyenWidrow(network);
            // Nguyen-Widrow sets the starting weights before any epoch runs.
            nguyenWidrow.Randomize();
            var teacher = new ParallelResilientBackpropagationLearning(network);
            // Starting at 100 makes the loop run at least one epoch whenever eps is below 100.
            var error = 100.0;
            while (error > eps)
            {
                // The stop test uses the raw epoch error, while the callback receives it as a
                // per-sample percentage. Abort is read only after each epoch completes.
                error = teacher.RunEpoch(dataInput, output);

                errorInvoker?.Invoke(error / dataInput.Length * 100);
                if (abort)
                    break;
            }


            int corrects = 0;
            for (int i = 0; i < dataInput.Length; i++)
            {
                double[] answer = network.Compute(dataInput[i]);
                int expected = dataClasses[i];
                double actual = MaxTo(answer, out int actualClass);
                if (actualClass != expected)
                {
                    corrects++;
                }
            }

            using (var memstream = new MemoryStream())
            {
                network.Save(memstream);
                training.Settings.Processor = memstream.ToArray();
                // The type's full name is stored beside the bytes because Init loads the network
                // only when this name matches ActivationNetwork.
                training.Settings.ProcessorType = network.GetType().FullName;
            }

            return training;
        }

        protected virtual IActivationFunction GetActivationFunction()
        {
            return new BipolarSigmoidFunction();
        }

        protected virtual ActivationNetwork GetNetwork(int vlen, int classcount, IActivationFunction function)
        {
            // Layer sizes for vlen 20 and 5 classes: 30, 32, 16, 16, 16, 5 neurons, with 20
            // inputs.
            return new ActivationNetwork(function, vlen, new[] { vlen + 10, 32, 16, 16, 16, classcount });
        }

        public TestingResult Testing(TrainingResult trainingresult, IEnumerable<ClassInfo> classInfo)
        {
            // A plain PDClassifier is built here, so overrides in a subclass of this instance take
            // no part in testing.
            IClassifier classifier = new PDClassifier();
            classifier.Init(trainingresult.Settings);
            return ClassifierTools.CalculateTestErrors(classifier, trainingresult,classInfo, "6 - external disturbance");
        }
    }
}
