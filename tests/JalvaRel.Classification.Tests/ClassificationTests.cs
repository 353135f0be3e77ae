/*
 * Exercises the partial-discharge classification stack end to end. A neural classifier is trained
 * once on synthetic labelled patterns through a shared xUnit fixture, and the tests then feed
 * synthetic matrices and channel collections through ClassifierManager plugins. They check defect
 * names, severities, per-channel groups and how failures surface. ClassifierManager is used
 * through static members and each test re-initialises it with InitPlugin before analysing, so no
 * test depends on a plugin set up by another. Every generated pattern comes from a fixed Random
 * seed, so its outcome is repeatable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Accord.IO;
using Accord.MachineLearning.VectorMachines;
using Accord.Statistics.Kernels;
using Classification;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using Xunit;
using static JalvaRel.Classification.Tests.Patterns;

namespace JalvaRel.Classification.Tests
{
    /// <summary>Trains the NN classifier once on made-up labelled patterns.</summary>
    public class TrainedNetwork
    {
        /// <summary>
        /// xUnit builds this fixture once for ClassificationTests, so the costly training runs a
        /// single time and every test shares its result.
        /// </summary>
        public TrainedNetwork()
        {
            var classifier = new PDClassifier();
            bool abort = false;
            int epochs = 0;
            // The callback counts epochs and raises abort at the 3000th, which ends training
            // through the ref flag even if it would otherwise go on. Epochs keeps the count for
            // the failure message in the first test.
            Training = classifier.Training(null, Examples(classifier, 12, 1), ref abort, e => { if (++epochs >= 3000) abort = true; }, 0.05);
            // Recording the classifier type lets a plugin initialised with no type, as in
            // WholeDeviceIsClassifiedPerEnabledChannel, find PDClassifier from the settings alone.
            Training.Settings.ClassifierType = typeof(PDClassifier).FullName;
            Epochs = epochs;
            // Testing uses a second, differently parameterised set of examples; the first test
            // expects 30 results from it.
            Testing = classifier.Testing(Training, Examples(classifier, 10, 2));
        }

        public TrainingResult Training { get; }
        public TestingResult Testing { get; }
        public int Epochs { get; }
    }

    public class ClassificationTests : IClassFixture<TrainedNetwork>
    {
        private readonly TrainedNetwork _net;

        public ClassificationTests(TrainedNetwork net)
        {
            _net = net;
        }

        /// <summary>
        /// Replaces the manager's static state with a default plugin for the given type (null
        /// leaves the choice to the settings) and initialises it. It returns Current, so callers
        /// hold exactly the plugin just set up.
        /// </summary>
        private static IClassifierPlugin InitPlugin(Type type, PdExpertSettings settings)
        {
            ClassifierManager.Init(new DefaultClassifierPlugin(), type);
            ClassifierManager.Current.Init(settings, true);
            return ClassifierManager.Current;
        }

        /// <summary>
        /// Converts the device matrix to a 256 by 128 transfer matrix, wraps it in a PDDomain and
        /// analyses it. Single throws when the descriptions hold zero or several items, so the test
        /// fails unless exactly one defect is found.
        /// </summary>
        private static PdDefect ClassifyMatrix(IClassifierPlugin plugin, PdExpertSettings settings, DevicePdMatrix matrix)
        {
            var tm = TransferMatrix.Convert(matrix, 256, 128, true);
            var domain = new PDDomain(0, null, PDMatrix.Convert(tm, 0));
            Assert.NotEmpty(plugin.Analize(domain, settings, tm, ExpertUsage.AutoHfLow));
            return domain.DefectDescription.SelectMany(d => d.Items).Single().Defect;
        }

        [Fact]
        public void NetworkTrainsOnLabelledExamplesAndTestsItselfWithLowError()
        {
            // The failure message carries both error and epoch count, so a slow or undertrained
            // network can be told apart.
            Assert.Equal(typeof(Accord.Neuro.ActivationNetwork).FullName, _net.Training.Settings.ProcessorType);
            Assert.Equal(30, _net.Testing.Count);
            Assert.True(_net.Testing.Error <= 10, $"error {_net.Testing.Error}% after {_net.Epochs} epochs");
        }

        [Fact]
        public void ManagerClassifiesMadePatternsAsCoronaAndExternalDisturbance()
        {
            var settings = Settings(_net.Training.Settings);
            var plugin = InitPlugin(typeof(PDClassifier), settings);
            Assert.True(plugin.IsInitialized);

            // Seeds 10 and 11 fix the generated pulses, keeping the expected names and severities
            // stable.
            var corona = ClassifyMatrix(plugin, settings, DeviceMatrix(CoronaPulses(new Random(10))));
            Assert.Equal("Corona", corona.Name);
            Assert.Equal(PdDefectSeverity.Normal, corona.Severity);

            var disturbance = ClassifyMatrix(plugin, settings, DeviceMatrix(DisturbancePulses(new Random(11))));
            Assert.Equal("External disturbance", disturbance.Name);
            Assert.Equal(PdDefectSeverity.NotDangerous, disturbance.Severity);
        }

        [Fact]
        public void ThresholdsStepCoronaDown()
        {
            // Too low an amplitude: no lower corona level, so it is reported as external disturbance.
            var settings = Settings(_net.Training.Settings, ampThreshold: 1000);
            var plugin = InitPlugin(typeof(PDClassifier), settings);
            Assert.Equal("External disturbance", ClassifyMatrix(plugin, settings, DeviceMatrix(CoronaPulses(new Random(10)))).Name);

            // Too few pulses: nothing is left to report.
            settings = Settings(_net.Training.Settings);
            // Settings are rebuilt fresh, so the amplitude change above no longer applies; only
            // the first threshold of the first mapping is raised.
            settings.ClassifierMappings[0].Thresholds[0].PulseCountThreshold = 1000;
            plugin = InitPlugin(typeof(PDClassifier), settings);
            var tm = TransferMatrix.Convert(DeviceMatrix(CoronaPulses(new Random(10))), 256, 128, true);
            // Called directly rather than through ClassifyMatrix, because that helper asserts a
            // non-empty result.
            Assert.Empty(plugin.Analize(new PDDomain(0, null, PDMatrix.Convert(tm, 0)), settings, tm, ExpertUsage.AutoHf));
        }

        [Fact]
        public void WholeDeviceIsClassifiedPerEnabledChannel()
        {
            // As the server starts it: no type given, the classifier named in the settings is found by reflection.
            var settings = Settings(_net.Training.Settings);
            var plugin = InitPlugin(null, settings);
            var r = new Random(20);
            var device = new PdChannelCollection<IComplexPulse>();
            device.Matrix = new MatrixCollection(device);
            Channel(device, 0, CoronaPulses(r));
            Channel(device, 1, DisturbancePulses(r));
            // Channel 2 is disabled, so its internal pulses must not produce a group; only keys 0
            // and 1 are expected.
            Channel(device, 2, InternalPulses(r)).IsEnabled = false;

            // No matrices: Decompose falls back to the channels' pulses.
            var result = plugin.Analize(device, settings, ProcessingMode.Decompose, null, true);
            Assert.Equal(new[] { 0, 1 }, result.Groups.Keys.ToArray());
            Assert.Equal(Corona, result.Groups[0].Single().ClassificationResult.SelectedOrConverted.Class);
            Assert.Equal(Disturbance, result.Groups[1].Single().ClassificationResult.SelectedOrConverted.Class);

            // The channel list limits Signals mode to channel 1, and an empty collection gives no
            // groups at all.
            var only1 = plugin.Analize(device, settings, ProcessingMode.Signals, new uint[] { 1 }, true);
            Assert.Equal(new[] { 1 }, only1.Groups.Keys.ToArray());
            Assert.Empty(plugin.Analize(new PdChannelCollection<IComplexPulse>(), settings, ProcessingMode.Signals, null, true).Groups);
        }

        [Fact]
        public void SvmClassifierOfThePortableAppClassifies()
        {
            // One-vs-rest machines over the features of a few examples of each class.
            var classifier = new SVMPDClassifierLongSpectrum();
            var r = new Random(30);
            var classes = new[] { Corona, Internal, Disturbance };
            // Five vectors per class are computed in class order, so vector i belongs to class i /
            // 5. Each machine labels its own class +1 and the rest -1. For example, vector 7 is
            // Internal (k = 1) and is positive only for the second machine.
            var vectors = classes.Select(c => Enumerable.Range(0, 5).Select(i => classifier.CalculateVector(Matrix(
                c == Corona ? CoronaPulses(r) : c == Internal ? InternalPulses(r) : DisturbancePulses(r)))).ToArray()).ToArray();
            var all = vectors.SelectMany(v => v).ToArray();
            var models = classes.Select((c, k) => new SupportVectorMachine<Gaussian>(new Gaussian(1), all,
                all.Select((v, i) => i / 5 == k ? 1.0 : -1.0).ToArray(), 0)).ToArray();
            // The multilabel machine is saved with Accord's Serializer into the Processor bytes,
            // next to its type name and class-to-name mappings in the order of classes.
            var settings = new ClassifierSettings { ProcessorType = typeof(MultilabelSupportVectorMachine<Gaussian>).FullName };
            settings.ClassNameMappings.AddRange(classes.Select((c, k) => new ClassMapping { Class = k, Name = c }));
            using (var ms = new MemoryStream())
            {
                Serializer.Save(new MultilabelSupportVectorMachine<Gaussian>(models), ms);
                settings.Processor = ms.ToArray();
            }

            var expert = Settings(settings);
            var plugin = InitPlugin(typeof(SVMPDClassifierLongSpectrum), expert);
            // Seeds 31 and 32 give patterns that were not among the training vectors.
            Assert.Equal("Corona", ClassifyMatrix(plugin, expert, DeviceMatrix(CoronaPulses(new Random(31)))).Name);
            Assert.Equal("External disturbance", ClassifyMatrix(plugin, expert, DeviceMatrix(DisturbancePulses(new Random(32)))).Name);
        }

        [Fact]
        public void UnsortedFeaturesCentreEachPhaseDistribution()
        {
            // The three phase curves (10 points each) end the vector: a single cluster peaks in their middle, not split over both ends.
            var vector = new SVMPDClassifierUnsorted().CalculateVector(Matrix(CoronaPulses(new Random(50))));
            for (int d = 0; d < 3; d++)
            {
                // For d = 0..2 this takes ten elements from Length - 30 + 10d. With a length of
                // 100 and d = 1 that is elements 80 to 89, and the peak index must fall in 3..6.
                var curve = vector.Skip(vector.Length - 30 + 10 * d).Take(10).ToList();
                Assert.InRange(curve.IndexOf(curve.Max()), 3, 6);
            }
        }

        [Fact]
        public void UnknownClassifierTypeLeavesPluginUnusableAndResultsEmpty()
        {
            // The type name resolves to no class. The plugin reports CanUse false, analysis
            // returns empty instead of throwing, and Init with a null plugin throws
            // ArgumentNullException.
            var settings = Settings(new ClassifierSettings { ClassifierType = "Classification.NoSuchClassifier" });
            var plugin = InitPlugin(null, settings);
            Assert.False(plugin.CanUse);

            var tm = Matrix(CoronaPulses(new Random(40)));
            Assert.Empty(plugin.Analize(new PDDomain(0, null, PDMatrix.Convert(tm, 0)), settings, tm, ExpertUsage.AutoHf));
            Assert.Throws<ArgumentNullException>(() => ClassifierManager.Init(null));
        }

        [Fact]
        public void LicenceCheckRefusesWithoutValidKey()
        {
            // Check is found by name in the assembly of ProductId, picking the public static
            // overload taking string and byte[].
            var check = typeof(ProductId).Assembly.GetType("Classification.ProductCheck")
                .GetMethod("Check", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(byte[]) }, null);
            var hash = new byte[] { 1, 2, 3 };
            // Both keys must be refused for the same hash.
            Assert.False((bool)check.Invoke(null, new object[] { "", hash }));
            Assert.False((bool)check.Invoke(null, new object[] { Convert.ToBase64String(new byte[] { 9, 9 }), hash }));
        }
    }
}

namespace JalvaRel.Classification.Tests
{
    /// <summary>
    /// Not a fixture user; it trains its own small cascade so the stage-feature path is covered
    /// independently.
    /// </summary>
    public class CascadeTests
    {
        [Fact]
        public void CascadeSubclassTestsWithItsOwnStageFeatures()
        {
            // The PRPD cascade's first stage sees only 8 features; its self-test must use them too.
            var classifier = new PDClassifierCascadePRPD();
            bool abort = false;
            int epochs = 0;
            // Abort is raised whenever the epoch count reaches a multiple of 40, so training stops
            // at the 40th epoch. Only the testing count is checked afterwards.
            var training = classifier.Training(null, Examples(classifier, 3, 1), ref abort, e => { if (++epochs % 40 == 0) abort = true; }, 0.05);
            Assert.Equal(6, classifier.Testing(training, Examples(classifier, 2, 2)).Count);
        }
    }
}
