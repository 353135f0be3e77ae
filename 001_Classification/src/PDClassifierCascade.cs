/*
 * Classifies partial discharges with a tree of neural stages, each CascadeSettings holding its own
 * network, class set and optional next stage. A vector enters the top stage. If the winning output
 * exceeds the threshold and the stage has a next stage, the cascade rule either passes the same
 * vector down or ends with the winner. Training numbers the global classes, builds the stage tree
 * from CreateCascadeSettings, and trains each stage recursively on its own sample subset. It then
 * serializes the whole tree into the settings, which Init must load before GetClass is used.
 */
using Accord.MachineLearning;
using Accord.Neuro;
using Accord.Neuro.Learning;
using JalvaRel.PdExpert;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace Classification
{
    public class PDClassifierCascade : IPdClassifier
    {
        /// <summary>
        /// A stage's top output must be strictly above this value to be accepted; otherwise that
        /// stage sets nothing and the -1 fallback applies.
        /// </summary>
        public double PROBABILITY_THRESHOLD = 0.5;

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
        /// Set only by Init when the stored processor type is CascadeSettings; it is the root of
        /// the stage tree.
        /// </summary>
        private CascadeSettings CascadeSettings { get; set; }
        internal virtual IFeatureExtracror FeatureExtracror { get; } = new PDFeatureExtracror();
        public Dictionary<int, ClassMapping> CurrentMappings { get; } = new Dictionary<int, ClassMapping>();

        /// <summary>
        /// Инициализация классификатора
        /// </summary>
        /// <param name="settings"></param>
        public void Init(ClassifierSettings settings)
        {
            CurrentMappings.Clear();

            foreach (var c in settings.ClassNameMappings)
            {
                if (CurrentMappings.ContainsKey(c.Class))
                    continue;
                CurrentMappings.Add(c.Class, c);
            }

            // Check is run on the freshly loaded tree before any classification uses it.
            if (typeof(CascadeSettings).FullName == settings.ProcessorType)
            {
                CascadeSettings = CascadeSettings.Load(settings.Processor);
                CascadeSettings.Check();
            }

        }
        private static double GetMax(double[] array)
        {
            double result = 0;
            for (int i = 0; i < array.Length; i++)
            {
                result = result > array[i] ? result : array[i];
            }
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
        ClassMapping GetTag(CascadeSettings settings, int classId)
        {
            // Stage indices are local to each stage, so the stage mapping is joined by name to the
            // global mapping. If a stage maps "1 - corona" to 0 and the global table maps it to 3,
            // classId 0 yields Class 3. Returns null when no name matches.
            var mapping = settings.ClassMappings.Values.Join(
                    CurrentMappings.Values,
                    a => a.Name,
                    b => b.Name,
                    (a, b) => new { a, b })
                    .Where(a => a.a.Class == classId)
                    .Select(a => a.b);
            return mapping.FirstOrDefault();
        }

        /// <summary>
        /// Возвращает тип ЧР по указанному вектору.
        /// </summary>
        /// <param name="inputVector"></param>
        /// <returns></returns>
        public ClassificationResult GetClass(double[] inputVector)
        {
            ClassificationResult result = new ClassificationResult();
            // The result object is filled in place as the recursion walks down the stages.
            GetCascadeClass(CascadeSettings, inputVector, result);
            return result;
        }

        /// <summary>
        /// Hook for a subclass to pick features per stage. Training and classification both call
        /// it, so they always see the same per-stage vector.
        /// </summary>
        protected virtual double[] FeaturesForClass(double[] source, CascadeSettings settings)
        {
            return source;
        }
        public void GetCascadeClass(CascadeSettings settings, double[] inputVector, ClassificationResult result)
        {
            // Instance computes this stage's outputs from the possibly reduced feature vector.
            double[] answer = settings.Instance.Compute(FeaturesForClass(inputVector, settings));
            double max;
            int classIndex;
            max = MaxTo(answer, out classIndex);
            ClassMapping tag = GetTag(settings, classIndex);
            double prob = max;
            if (prob > PROBABILITY_THRESHOLD)
            {
                // A stage with a next stage only decides between passing the vector on or
                // stopping. AllClasses is filled only by a final stage.
                if (settings.Cascade != null)
                {
                    settings.ClassMappingsIndex.TryGetValue(classIndex, out ClassMapping cascadeMapping);
                    // Only the first entry flagged IsCascadeClass drives the decision; other
                    // entries only shape training.
                    var cascadeClass = settings.CascadeClasses.FirstOrDefault(c => c.IsCascadeClass);
                    if (cascadeMapping != null && cascadeClass != null)
                    {
                        // Global mapping with the winner's name. If none exists and the vector is
                        // not passed on, Mapping stays unset and the -1 fallback applies.
                        var alt = CurrentMappings.Values.FirstOrDefault(c => c.Name == cascadeMapping.Name);
                        bool test = (cascadeMapping.Name == (cascadeClass.Class));
                        // Example at the top stage: cascade class "6 - external disturbance",
                        // condition false. A winner of "1 - corona" gives test false, equal to the
                        // condition, so the vector goes down. A winner of "6 - external
                        // disturbance" gives test true, which differs, so classification stops
                        // with that class.
                        bool cascadeTest = test == cascadeClass.CascadeCondition;

                        if (cascadeTest)
                        {
                            GetCascadeClass(settings.Cascade, inputVector, result);
                        }
                        else
                        {
                            if (alt != null)
                            {
                                // A new ClassMapping carrying the global Class and Name is
                                // returned, so later changes to the result do not alter
                                // CurrentMappings.
                                result.Mapping = new ClassMapping()
                                {
                                    Class = alt.Class,
                                    Name = alt.Name,
                                };

                                result.Value = prob;
                            }
                        }
                    }
                }
                else
                {
                    // The tag may be null when the stage name has no global counterpart; the
                    // fallback below then replaces it.
                    result.Mapping = tag;
                    result.Value = prob;

                    for (int i = 0; i < answer.Length; i++)
                    {
                        result.AllClasses.Add(new ClassificationResult()
                        {
                            Mapping = GetTag(settings, i),
                            Value = answer[i]
                        });
                    }
                }

            }

            // Covers every path with no mapping: output below threshold, unknown name or missing
            // stage mapping. After a recursive call the deeper stage has already applied it, so
            // the outer stage keeps that value.
            if (result.Mapping == null)
                result.Mapping = new ClassMapping()
                {
                    Class = -1,
                    Name = string.Empty
                };
        }

        /// <summary>
        /// One-hot targets, as in PDClassifier; here count is the stage's ClassMappings.Count, so
        /// every stage index must be below it.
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
        /// Ties keep the first index; an empty array returns double.MinValue with index 0.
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

        public TestingResult Testing(TrainingResult trainingresult, IEnumerable<ClassInfo> classInfo)
        {
            // Creating the same runtime type lets subclass overrides such as FeaturesForClass,
            // GetNetwork and CreateCascadeSettings take part; the type needs a parameterless
            // constructor.
            IClassifier classifier = (IClassifier)Activator.CreateInstance(GetType());
            classifier.Init(trainingresult.Settings);
            var result = ClassifierTools.CalculateTestErrors(classifier, trainingresult, classInfo, "6 - external disturbance");
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Cascade level settings:");
            // The description comes from a freshly created stage layout, not from the tree stored
            // in trainingresult.
            var settings = CreateCascadeSettings();
            settings.GetDescription(builder, 1);
            result.Description = builder.ToString();
            return result;
        }

        public TrainingResult Training(ClassifierSettings currentSettings, IEnumerable<ClassInfo> result, ref bool abort, Action<double> errorInvoker, double eps)
        {
            TrainingResult training = new TrainingResult();
            // Global class indices follow first appearance of each name and are stored as
            // ClassNameMappings, which Init later puts into CurrentMappings.
            var classes = new Dictionary<string, int>();
            int classCount = 0;
            foreach (var className in result.Select(r => r.ClassName).Distinct())
            {
                classes.Add(className, classCount);
                classCount++;
            }
            training.Settings.ClassNameMappings.AddRange(classes.Select(m => new ClassMapping() { Class = m.Value, Name = m.Key }));
            // Cascade stores each trained stage network inside its stage, so Save serializes the
            // full trained tree in one byte array.
            CascadeSettings cascade = CreateCascadeSettings();
            int count = result.Count();
            Cascade(cascade, result, ref abort, errorInvoker, eps, classes, count);
            training.Settings.Processor = cascade.Save();
            // Init loads the tree only when this name equals CascadeSettings' full name.
            training.Settings.ProcessorType = cascade.GetType().FullName;
            return training;
        }

        /// <summary>
        /// Обучение классификатора
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="allClassInfo"></param>
        /// <param name="abort"></param>
        /// <param name="errorInvoker"></param>
        /// <param name="eps"></param>
        /// <param name="mappings"></param>
        public void Cascade(CascadeSettings settings, IEnumerable<ClassInfo> allClassInfo, ref bool abort, Action<double> errorInvoker, double eps, Dictionary<string, int> mappings, int samplesCount)
        {
            var result = allClassInfo;
            // A stage not trained on all samples, with more than one class entry, keeps only
            // samples whose ClassName matches one of its CascadeClasses. The join yields one copy
            // of a sample per matching entry.
            if (!settings.AllSampleTraining && settings.CascadeClasses.Count > 1)
            {
                var crit = allClassInfo.Join(settings.CascadeClasses,
                    a => a.ClassName,
                    b => b.Class,
                    (a, b) => a);

                var criterion = crit.ToArray();
                var classesThatExists = criterion.Select(i => i.ClassName).Distinct().ToArray();

                // Entries with no samples are removed from the stage before it is saved. The
                // ToArray copy allows removal while looping.
                foreach (var cascadeClass in settings.CascadeClasses.ToArray())
                {
                    if (!classesThatExists.Contains(cascadeClass.Class))
                        settings.CascadeClasses.Remove(cascadeClass);
                }

                // The array sizes below must match the filtered set, so the count is replaced with
                // it.
                samplesCount = criterion.Length;
                result = criterion;
            }
            double[][] dataInput = new double[samplesCount][];
            int[] dataClasses = new int[samplesCount];
            int k = 0;
            // Samples whose name is missing from the stage's ClassMappings are labelled with the
            // "#NOCLASS" entry, so a stage fed such samples must contain that entry.
            var na = settings.ClassMappings.Values.FirstOrDefault(v => v.Name == "#NOCLASS");
            foreach (var data in result)
            {
                settings.ClassMappings.TryGetValue(data.ClassName, out ClassMapping mapping);
                dataInput[k] = FeaturesForClass(data.Features, settings);
                if (mapping != null)
                    dataClasses[k] = mapping.Class;
                else
                    dataClasses[k] = na.Class;

                k++;
            }
            int inputRecordCount = dataInput[0].Length;
            // The output width is the stage's own class count, not the global one, so
            // mapping.Class values must be stage-local indices.
            int outputRecordCount = settings.ClassMappings.Count;
            double[][] output = GetOutput(dataClasses, outputRecordCount);
            var sigmoidFunction = new BipolarSigmoidFunction();
            var network = GetNetwork(inputRecordCount, outputRecordCount, sigmoidFunction, settings);

            var nguyenWidrow = new NguyenWidrow(network);
            nguyenWidrow.Randomize();
            var teacher = new ParallelResilientBackpropagationLearning(network);
            var error = 100.0;
            while (error > eps)
            {
                error = teacher.RunEpoch(dataInput, output);
                // Unlike PDClassifier, the error is scaled before the eps test, so eps is a
                // per-sample percentage. A summed error of 2.0 over 400 samples gives 0.5.
                error = error / dataInput.Length * 100;

                errorInvoker?.Invoke(error);
                if (abort)
                    break;
            }
            using (var memstream = new MemoryStream())
            {
                network.Save(memstream);
                // The trained network is kept as bytes in the stage, so the tree can be saved and
                // loaded with its networks.
                settings.Net = memstream.ToArray();
            }

            if (settings.Cascade != null)
            {
                // Abort is reset so that it only cuts short the stage being trained; each
                // following stage still runs at least one epoch. The next stage receives all
                // samples and their count, and filters them itself.
                abort = false;
                Cascade(settings.Cascade, allClassInfo, ref abort, errorInvoker, eps, mappings, allClassInfo.Count());
            }
        }

        protected virtual ActivationNetwork GetNetwork(int vlen, int classcount, BipolarSigmoidFunction function, CascadeSettings settings)
        {
            // Layer sizes for vlen 20 and 7 classes: 40, 20, 7. The settings argument is there for
            // overrides that size networks per stage.
            return new ActivationNetwork(function, vlen,new[] { vlen*2, vlen, classcount });
        }

        /// <summary>
        /// Создание настроек каскадной классификации АЭ-измерений в OpenAE.
        /// </summary>
        /// <returns></returns>
        public virtual CascadeSettings CreateCascadeSettings()
        {
            // Five stages, each peeling off one class. The top stage trains on all samples and
            // sends everything except "6 - external disturbance" on. The next stages stop on "2 -
            // floating potential", "1 - corona" and "5 - particle discharge" in turn. The last
            // stage separates "4 - internal discharge" from "7 - repetitive discharge" and has no
            // next stage.
            return new CascadeSettings()
            {
                CascadeClasses = new List<CascadeClassInfo>()
                {
                    new CascadeClassInfo()
                    {
                        Class =  "6 - external disturbance",
                        IsCascadeClass = true,
                        CascadeCondition = false
                    }
                },
                AllSampleTraining = true,
                Cascade = new CascadeSettings()
                {
                    AllSampleTraining = false,
                    CascadeClasses = new List<CascadeClassInfo>()
                    {
                        new CascadeClassInfo()
                        {
                            Class =  "2 - floating potential",
                            IsCascadeClass = true,
                            CascadeCondition = false
                        },
                        new CascadeClassInfo()
                        {
                            Class = "4 - internal discharge",
                        },
                        new CascadeClassInfo()
                        {
                            Class =  "5 - particle discharge",
                        },
                        new CascadeClassInfo()
                        {
                            Class =  "1 - corona",
                        },
                        new CascadeClassInfo()
                        {
                            Class =  "7 - repetitive discharge",
                        }
                    },
                    Cascade = new CascadeSettings()
                    {
                        AllSampleTraining = false,
                        CascadeClasses = new List<CascadeClassInfo>()
                        {
                            new CascadeClassInfo()
                            {
                                Class =  "1 - corona",
                                IsCascadeClass = true,
                                CascadeCondition = false
                            },
                            new CascadeClassInfo()
                            {
                                Class = "4 - internal discharge",
                            },
                            new CascadeClassInfo()
                            {
                                Class =  "5 - particle discharge",
                            },
                            new CascadeClassInfo()
                            {
                                Class =  "7 - repetitive discharge",
                            }
                        },
                        Cascade = new CascadeSettings()
                        {
                            AllSampleTraining = false,
                            CascadeClasses = new List<CascadeClassInfo>()
                            {
                                new CascadeClassInfo()
                                {
                                    Class =  "5 - particle discharge",
                                    IsCascadeClass = true,
                                    CascadeCondition = false
                                },
                                new CascadeClassInfo()
                                {
                                    Class = "4 - internal discharge",
                                },
                                new CascadeClassInfo()
                                {
                                    Class =  "7 - repetitive discharge",
                                }
                            },
                            Cascade = new CascadeSettings()
                            {
                                AllSampleTraining = false,
                                CascadeClasses = new List<CascadeClassInfo>()
                                {
                                    new CascadeClassInfo()
                                    {
                                        Class = "4 - internal discharge",
                                    },
                                    new CascadeClassInfo()
                                    {
                                        Class =  "7 - repetitive discharge",
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }
    }
}
