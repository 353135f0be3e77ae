/*
 * Runs partial-discharge pattern classification: Init builds one classifier per settings set, and
 * each Analize overload picks a classifier by expert usage, classifies a transfer matrix, and
 * passes the result to Convert. Convert turns the predicted class into a defect through the class
 * mappings and thresholds. The Decompose path of the channel overload first gates on CanOutMatrix.
 * Analize needs Init to have run, because GetByUsage reads AllClassifiers, which only Init fills
 * and Reset empties. Setting DisableThresholdCheck skips almost every threshold gate, so any
 * mapped class is reported at its mapping level.
 */
using Accord.Neuro;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Classification
{
    public class DefaultClassifierPlugin: IClassifierPlugin
    {
        public DefaultClassifierPlugin()
        { 
        }
        public DefaultClassifierPlugin(bool disableThresholdCheck)
        {
            DisableThresholdCheck = disableThresholdCheck;
        }

        /// <summary>
        /// Filled by Init and searched by GetByUsage. A ConcurrentBag does not promise enumeration
        /// order, so when several entries match a usage, insertion order does not decide which
        /// FirstOrDefault returns.
        /// </summary>
        internal ConcurrentBag<ClassifierAndSettings> AllClassifiers 
        { 
            get; 
            private set; 
        } = new ConcurrentBag<ClassifierAndSettings>();

        /// <summary>
        /// When true, CanOutMatrix always returns true and Convert skips the pulse-count,
        /// matrix-count, F12, noise and amplitude checks. A disabled threshold still rejects the
        /// class.
        /// </summary>
        public bool DisableThresholdCheck { set; get; } = false;

        /// <summary>
        /// When set, this type is instantiated for every settings set in Init instead of looking up
        /// a plugin type by name.
        /// </summary>
        public Type ClassifierType
        {
            set;
            get;
        }

        /// <summary>
        /// Serialises Init so that concurrent callers cannot both see an empty bag and load the
        /// classifiers twice.
        /// </summary>
        private object initLock = new object();
        /// <summary>
        /// True once Init has added at least one classifier, and false again after Reset replaces
        /// the bag.
        /// </summary>
        public bool IsInitialized
        {
            get => AllClassifiers.Count > 0;
        }

        public bool CanUse
        {
            get => AllClassifiers.Count > 0;
        }

        /// <summary>
        /// Classifies one prepared domain matrix and returns at most one diagnostic result. The
        /// list is empty when the domain has no matrix, no classifier matches, Convert rejects the
        /// class, or the result has no info.
        /// </summary>
        public List<DefectDiagnosticResult> Analize(PDDomain domain, PdExpertSettings settings, TransferMatrix tm, ExpertUsage expertUsage)
        {
            List<DefectDiagnosticResult> res = new List<DefectDiagnosticResult>();

            try
            {
                if (domain.Matrix != null)
                {
                    var mode = expertUsage;

                    // Acoustic PRPD data measured in decibels is scaled by 0.001 before amplitude
                    // comparison in Convert. For example, an amplitude of 4000 is compared as 4.0.
                    var ampFactor = 1.0;
                    if (expertUsage == ExpertUsage.PrpdAcoustic)
                    {
                        if (tm.Source != null && tm.Source.MeasurementType == MeasurementType.Decibel)
                            ampFactor = 0.001;
                    }

                    // AutoHfLow is not a usage the classifiers are keyed by here, so it is
                    // resolved to AutoHf or AutoLow from the transfer matrix's HF flag before
                    // lookup.
                    if(mode == ExpertUsage.AutoHfLow)
                    {
                        if (tm.IsHf == false)
                            mode = ExpertUsage.AutoLow;
                        else
                            mode = ExpertUsage.AutoHf;
                    }

                    // Power is computed over the full matrix range and stored as both filtered and
                    // unfiltered totals before classification.
                    domain.Matrix.GetPower(new PdRange(0, domain.Matrix.Mx), new PdRange(0, domain.Matrix.My), out var power, out var avgAmp);
                    domain.Matrix.TotalPower = power;
                    domain.Matrix.TotalPowerUnfiltered = power;

                    var settingsItem = GetByUsage(mode);
                    // A null rClass, whether from no classifier for the usage or from the
                    // classifier itself, leaves the result list empty.
                    var rClass = settingsItem?.Classifier?.PrpdClass(tm);

                    if (rClass != null)
                    {
                        domain.ClassificationResult = new PDDomainClassifierResult(rClass, settings, tm);
                        // The matrix-count check is passed as true and no external threshold is
                        // given, so only the mapping's own usage threshold applies.
                        if(Convert(mode, ampFactor, domain, rClass, settingsItem, tm, out var mapping, true, null) == true)
                        {
                            domain.ClassificationResult.SelectedOrConverted = mapping;
                            if(domain.ClassificationResult.GetInfo().Any())
                                res.Add(new DefectDiagnosticResult(domain));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }

            return res;
        }

        /// <summary>
        /// Classifies every enabled channel in parallel and collects one domain per accepted
        /// channel into the returned result. An exception on one channel is caught inside the loop
        /// body, so the other channels still run.
        /// </summary>
        public PdExpertResult Analize(IPdDevice<IComplexPulse> pulses, PdExpertSettings settings, ProcessingMode actualMode, uint[] enabledChannels, bool useFilters)
        {
            PdExpertResult result = new PdExpertResult(settings);
            
            // Decompose needs at least one matrix with items. Otherwise the method falls back to
            // classifying the raw pulse signals.
            if(actualMode == ProcessingMode.Decompose)
            {
                if (pulses == null || pulses.Matrix == null || !pulses.Matrix.Any(m => m.Items.Count > 0))
                    actualMode = ProcessingMode.Signals;
            }

            if (pulses.Any(c => c.IsEnabled))
            {
                Parallel.ForEach(pulses.Where(c => c.IsEnabled), channel =>
                {
                    try
                    {
                        bool channelOk = true;
                        // A null or empty enabledChannels array means no channel filter; otherwise
                        // only listed channel numbers are processed.
                        if (enabledChannels != null && enabledChannels.Length > 0)
                        {
                            if (!enabledChannels.Contains((uint)channel.Number))
                                channelOk = false;
                        }

                        if (channelOk)
                        {
                            var mode = ExpertUsage.AutoLow;
                            double ampFactor = 1;
                            switch (actualMode)
                            {
                                case ProcessingMode.Decompose:
                                    {
                                        if (pulses.Matrix != null)
                                        {
                                            // Only the first enabled matrix for this channel is
                                            // used; a channel without one produces nothing in
                                            // Decompose mode.
                                            var matrix = pulses.Matrix.FirstOrDefault(m => m.Channel == channel.Number && m.IsEnabled);
                                            if (matrix != null)
                                            {
                                                if (matrix.IsHf == true)
                                                {
                                                    mode = ExpertUsage.AutoHf;
                                                    if (matrix.MeasurementType == MeasurementType.Decibel)
                                                        ampFactor = 0.001;
                                                }

                                                // An explicit usage on the matrix overrides the
                                                // HF/low choice made above. The decibel scaling,
                                                // however, stays tied to the HF branch.
                                                if(matrix.Usage != ExpertUsage.Auto)
                                                    mode = matrix.Usage;

                                                var tm = TransferMatrix.Convert(matrix, 256, 128, true);
                                                if (tm == null)
                                                    return;
                                                ClassificationResult rClass = null;

                                                var selected = GetByUsage(mode);
                                                // Unknown usages fall back to the AutoLow
                                                // classifier. The mode is reset too, so Convert
                                                // looks up mappings and thresholds for AutoLow.
                                                if (selected == null)
                                                {
                                                    selected = GetByUsage(ExpertUsage.AutoLow);
                                                    mode = ExpertUsage.AutoLow;
                                                }

                                                // A class already set on the matrix bypasses the
                                                // classifier. It becomes a synthetic result with
                                                // full confidence (Value 1.0, giving 100 reliability
                                                // later) that lists itself as its only class.
                                                if (!string.IsNullOrEmpty(matrix.Class))
                                                {
                                                    rClass = new ClassificationResult() 
                                                    {
                                                        Value = 1.0,
                                                        Mapping = new ClassMapping() { Name = matrix.Class }
                                                    };
                                                    rClass.AllClasses.Add(rClass);
                                                }
                                                else
                                                    rClass = selected?.Classifier.PrpdClass(tm);

                                                if (rClass != null)
                                                {
                                                    var energy = matrix.Energy;
                                                    var mx = PDMatrix.Convert(tm, energy);

                                                    mx.TotalPower = energy;
                                                    mx.TotalPowerUnfiltered = energy;
                                                    // CanOutMatrix returns true for a preset class.
                                                    // Otherwise a false result is passed to Convert,
                                                    // which then drops the mapping to a lower level.
                                                    var canOutMx = this.CanOutMatrix(mode, tm, rClass, selected, matrix.Class, matrix.Threshold);
                                                    var domain = new PDDomain(channel.Number, channel, mx) 
                                                    { 
                                                        ClassificationResult = new PDDomainClassifierResult(rClass, settings, tm)
                                                    };
                                                    
                                                    if(Convert(mode, ampFactor, domain, rClass, selected, tm, out var mapping, canOutMx, matrix.Threshold) == true)
                                                    {
                                                        domain.ClassificationResult.SelectedOrConverted = mapping;
                                                        // In this branch a domain is only added when its
                                                        // classification result reports some info, as in the
                                                        // domain overload.
                                                        if(domain.ClassificationResult.GetInfo().Any())
                                                            result.AddDomain(domain.Channel, domain);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        // The HF flag and decibel scaling come from the channel
                                        // itself here, not from a matrix.
                                        if(channel.IsHF == true)
                                        {
                                            mode = ExpertUsage.AutoHf;
                                            if (channel.MeasurementType == MeasurementType.Decibel)
                                                ampFactor = 0.001;
                                        }

                                        // A matrix owned by the channel's device only contributes
                                        // its usage override in this branch; classification uses a
                                        // matrix built from the channel's pulses.
                                        var matrix = channel.Owner?.Matrix?.FirstOrDefault(m => m.Channel == channel.Number && m.IsEnabled);
                                        if (matrix != null && matrix.Usage != ExpertUsage.Auto)
                                            mode = matrix.Usage;

                                        var selected = GetByUsage(mode);
                                        if (selected == null)
                                        {
                                            selected = GetByUsage(ExpertUsage.AutoLow);
                                            mode = ExpertUsage.AutoLow;
                                        }

                                        var tm = TransferMatrix.Convert(channel, 256, 128, useFilters); 
                                        ClassificationResult rClass = null;

                                        if (!string.IsNullOrEmpty(channel.Class))
                                        {
                                            rClass = new ClassificationResult()
                                            {
                                                Value = 1.0,
                                                Mapping = new ClassMapping() { Name = channel.Class }
                                            };
                                            rClass.AllClasses.Add(rClass);
                                        }
                                        else
                                            rClass = selected?.Classifier.PrpdClass(tm);

                                        if (rClass != null)
                                        {
                                            // Classifier results that carry a mapping but no class
                                            // list get themselves added, matching the shape of the
                                            // preset-class results above.
                                            if(rClass.Mapping != null && rClass.AllClasses.Count == 0)
                                            {
                                                rClass.AllClasses.Add(rClass);
                                            }

                                            // With filters on, only pulses accepted by CanUsePulse
                                            // form the domain. Without them, every pulse except
                                            // side-filtered ones is kept.
                                            var domain = new PDDomain(channel.Number, channel, useFilters ? channel.Where(p => ComplexPulseTools.CanUsePulse(p)) : channel.Where(p => p.FilterState != FilterState.Side)) 
                                            { 
                                                ClassificationResult = new PDDomainClassifierResult(rClass, settings, tm)
                                            };
                                            
                                            // Unlike the Decompose branch, there is no
                                            // CanOutMatrix gate and no GetInfo check. Every
                                            // successful conversion is added.
                                            if(Convert(mode, ampFactor, domain, rClass, selected, tm, out var mapping) == true)
                                            {
                                                domain.ClassificationResult.SelectedOrConverted = mapping;
                                                result.AddDomain(domain.Channel, domain);
                                            }
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    catch(Exception exc)
                    {
                        OutDebugMessage(exc);
                    }
                });
            }
            
            return result;
        }

        /// <summary>
        /// Replaces the bag without taking initLock, so IsInitialized and CanUse turn false and the
        /// next Init loads classifiers again.
        /// </summary>
        public void Reset()
        {
            AllClassifiers = new ConcurrentBag<ClassifierAndSettings>();
        }

        /// <summary>
        /// Loads classifiers only when none are loaded and the settings carry classifier settings,
        /// so repeated calls after success do nothing. Entries whose type cannot be resolved or
        /// instantiated are skipped rather than failing the whole load.
        /// </summary>
        public void Init(PdExpertSettings pdExpertSettings, bool throwError = false)
        {
            lock (initLock)
            {
                try
                {
                    if (AllClassifiers.Count == 0 && pdExpertSettings?.ClassifierSettings != null)
                    {
                        foreach (var set in pdExpertSettings.GetAllSettings())
                        {
                            // Usage collects the distinct usages of all non-disabled thresholds
                            // across the set's mappings; GetByUsage matches requests against it.
                            var pair = new ClassifierAndSettings()
                            {
                                Settings = set.ClassifierSettings,
                                ClassifierMappings = set.ClassifierMappings,
                                Usage = set.ClassifierMappings.SelectMany(c => c.Thresholds.Where(t => !t.IsDisabled)).Select(t => t.Usage).Distinct().ToArray()
                            };

                            Type type = null;

                            if (ClassifierType == null)
                            {
                                PluginLoader loader = new PluginLoader();
                                // Without a fixed ClassifierType, the type is found among
                                // IPdClassifier plugin types in the top directory by matching its
                                // full name to the settings.
                                type = loader.LoadTypes(typeof(IPdClassifier), SearchOption.TopDirectoryOnly).FirstOrDefault(t => t.FullName == pair.Settings.ClassifierType);
                                if(type == null)
                                {
                                    continue;
                                }
                            }
                            else
                                type = ClassifierType;

                            if (type == null)
                                continue;

                            pair.Classifier = Activator.CreateInstance(type) as IPdClassifier;
                            if (pair.Classifier == null)
                                continue;

                            // Each classifier is initialised with its own settings before it
                            // becomes visible in AllClassifiers.
                            pair.Classifier.Init(pair.Settings);
                            AllClassifiers.Add(pair);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // With throwError the exception propagates to the caller. In both cases,
                    // classifiers added before the failure stay in the bag.
                    if (throwError)
                        throw ex;
                    OutDebugMessage(ex);
                }
            }
        }

        /// <summary>
        /// Returns a classifier for a usage, or null when none lists it. When no loaded classifier
        /// declares any usage at all, the first classifier serves every usage.
        /// </summary>
        private ClassifierAndSettings GetByUsage(ExpertUsage usage)
        {
            try
            {
                if (AllClassifiers.Where(c => c.Usage != null).SelectMany(c => c.Usage).Any() == false)
                    return AllClassifiers.FirstOrDefault();
                return AllClassifiers.FirstOrDefault(c => c.Usage.Contains(usage));
            }
            catch
            {
                return AllClassifiers.FirstOrDefault(c => c.Usage.Contains(usage));
            }
        }

        /// <summary>
        /// Decides whether the matrix is dense enough to report at full level: the pulse rate (sum
        /// of all matrix cells divided by Duration) must exceed the usage threshold's
        /// PPSThresholdFull. For example, cells summing to 600 over a Duration of 60 give 10, which
        /// passes a threshold of 5.
        /// </summary>
        private bool CanOutMatrix(ExpertUsage usage, TransferMatrix matrix, ClassificationResult result, ClassifierAndSettings settings, string preSetClass = null, ExpertThreshold eth = null)
        {
            if (DisableThresholdCheck) return true;
            if (!string.IsNullOrEmpty(preSetClass)) return true;
            else if (matrix == null) return false;
            else
            {
                int wd = matrix.Matrix.GetLength(0);
                int hg = matrix.Matrix.GetLength(1);

                // No enabled mapping for the class and usage makes the answer false, which later
                // lowers the mapping level in Convert.
                var mapping = settings.ClassifierMappings.FirstOrDefault(m => m.Class == result?.Mapping.Name && m.EnabledForUsage(usage));
                if (mapping == null) return false;
                else
                {
                    var threshold = mapping.Thresholds.FirstOrDefault(t => t.Usage == usage);
                    threshold = threshold?.Check(eth);

                    // A missing threshold or a PPSThresholdFull of zero or below means no rate
                    // limit, so the matrix passes.
                    if (threshold != null && threshold.PPSThresholdFull > 0)
                    {
                        double sum = 0;
                        for (int i = 0; i < wd; i++)
                        {
                            for (int j = 0; j < hg; j++)
                            {
                                sum += matrix.Matrix[i, j];
                            }
                        }
                        sum /= matrix.Duration;
                        return sum > threshold.PPSThresholdFull;
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Maps the classified class to the highest-level enabled mapping for the usage and applies
        /// the threshold gates, any of which can reject it or drop it to a lower level. On success
        /// it records a defect with the resulting severity in the domain and returns true with the
        /// chosen mapping. PulseCount, Duration, IsHf and Amplitude on classificationResult are
        /// written as it goes.
        /// </summary>
        private bool Convert(ExpertUsage usage, double ampFactor, PDDomain domain, ClassificationResult classificationResult, ClassifierAndSettings settings, TransferMatrix tm, out PatternTypeMapping mapping, bool matrixCountCorrect = true, ExpertThreshold eth = null)
        {
            var ch = !DisableThresholdCheck;

            mapping = settings.ClassifierMappings.Where(m => m.Class == classificationResult?.Mapping.Name && m.EnabledForUsage(usage)).OrderByDescending(i => i.Level).FirstOrDefault();
            if (mapping == null) return false;

            int currentLevel = mapping.Level;
            var threshold = mapping.Thresholds.FirstOrDefault(t => t.Usage == usage);
            threshold = threshold?.Check(eth);
            // A disabled threshold rejects the class even when DisableThresholdCheck is set, since
            // this check is not gated by ch.
            if (threshold != null && threshold.IsDisabled)
                return false;

            // Pulse count and duration are stored before the gates, so they are set even when a
            // later check rejects the class.
            classificationResult.PulseCount = tm.GetCount();
            classificationResult.Duration = tm.Duration;

            //check by pulse count
            if (threshold != null && threshold.PulseCountThreshold > 0 && ch)
            {
                if (classificationResult.PulseCount < threshold.PulseCountThreshold)
                {
                    // Too few pulses demotes the class to the highest enabled mapping below the
                    // original level; null if there is none.
                    mapping = settings.ClassifierMappings.Where(m => m.Level < currentLevel && m.Class == classificationResult?.Mapping.Name && m.EnabledForUsage(usage)).OrderByDescending(i => i.Level).FirstOrDefault();
                }
            }

            if(!matrixCountCorrect && ch)
            {
                // Both demotions compare against the original currentLevel, so when both apply the
                // result is the same mapping, not two levels down.
                mapping = settings.ClassifierMappings.Where(m => m.Level < currentLevel && m.Class == classificationResult?.Mapping.Name && m.EnabledForUsage(usage)).OrderByDescending(i => i.Level).FirstOrDefault();
            }

            if (mapping == null) return false;

            //defect?
            if (mapping.Level > 0 && ch)
            {
                // For defect levels (above zero) with an F12 threshold, the matrix must show some
                // share at either the 50 or the 100 component, or the class is rejected outright.
                if(threshold != null && threshold.F12Threshold > 0)
                {
                    var res = PDProcessor50100.ProcessMatrix(tm.Matrix, 50, threshold.F12Threshold);
                    if (res.Percent100 <= 0 && res.Percent50 <= 0)
                        return false;
                }
            }

            int? severity = null;

            classificationResult.IsHf = tm.IsHf;
            classificationResult.Amplitude = double.MaxValue;

            // Amplitude comes from the average if the threshold asks for it, else from the source
            // IPdMatrix's stored amplitude, else from CalculateQ02 on the domain matrix.
            if (threshold != null && threshold.UseAvgAmp)
                classificationResult.Amplitude = domain.Matrix.CalculateAvgAmp();
            else
            {
                var matrix = domain.Matrix.Source as IPdMatrix;
                if (matrix != null)
                    classificationResult.Amplitude = matrix.Amplitude;
                else
                    classificationResult.Amplitude = domain.Matrix.CalculateQ02();
            }

            //check noise
            if (!double.IsNaN(tm.FilterLevel) && threshold != null && threshold.NoiseAmpGap.HasValue && ch)
            {
                // A peak too close to the filter level counts as noise and rejects the class. When
                // NoiseAmpGapUsage is set, the test applies only below that filter level. For
                // example, Max 12, FilterLevel 10 and gap 3 give 2 < 3, so the class is rejected.
                if (threshold.NoiseAmpGapUsage.HasValue)
                {
                    if (tm.FilterLevel < threshold.NoiseAmpGapUsage.Value)
                        if (Math.Abs(tm.Max - tm.FilterLevel) < threshold.NoiseAmpGap.Value)
                            return false;
                }
                else
                {
                    if (Math.Abs(tm.Max - tm.FilterLevel) < threshold.NoiseAmpGap.Value)
                        return false;
                }
            }

            if (ch)
            {
                //check by amplitude
                if (mapping.Level > 0 && threshold != null && classificationResult.Amplitude * ampFactor < threshold.AmpThreshold)
                {
                    mapping = settings.ClassifierMappings.Where(m => m.Level < currentLevel && m.Class == classificationResult?.Mapping.Name && m.EnabledForUsage(usage)).OrderByDescending(i => i.Level).FirstOrDefault();
                    if (mapping == null)
                        mapping = settings.ClassifierMappings.FirstOrDefault(m => m.Class == "6 - external disturbance");
                    if (mapping == null) return false;
                }
                else if(threshold != null && threshold.AmpThresholdAlarm.HasValue)
                {
                    // The alarm only applies when the amplitude test above did not demote. A
                    // scaled amplitude above the alarm value forces severity 2 whatever the
                    // mapping level.
                    if(classificationResult.Amplitude * ampFactor > threshold.AmpThresholdAlarm.Value)
                    {
                        severity = 2;
                    }
                }
            }
            
            // Otherwise the mapping level is the severity, cast directly to PdDefectSeverity.
            if (severity == null) severity = mapping.Level;
            
            domain.ClassificationResult.FilterLevel = tm.FilterLevel;
            domain.ClassificationResult.ThresholdsEnabled = ch;
            var dir = new DefectDiagnosticResult(domain);
            PdDefect def = new PdDefect()
            {
                Id = mapping.Id,
                Severity = (PdDefectSeverity)severity.Value,
                Name = mapping.Name,
                Description = mapping.Description,
            };

            // Fixed phase zones around 90° and 270°. With shift 0, CreateRange(0, 0, 30) gives
            // 60–120, (0, 0, 45) gives 45–135, (0, 180, 30) gives 240–300 and (0, 180, 45) gives
            // 225–315.
            def.Zones[0].PhaseRange = CreateRange(0, 0, 30);
            def.Zones[1].PhaseRange = CreateRange(0, 0, 45);
            def.Zones[2].PhaseRange = CreateRange(0, 180, 30);
            def.Zones[3].PhaseRange = CreateRange(0, 180, 45);
            
            dir.Items.Add(new DefectDiagnosticResult.RuleDefectResult(new PdDefectPair() { Calculation = def, Description = def }, new DefectParameters(def))
            {
                DefectPower = 100,
                DefectReliability = classificationResult.Value*100,
                IsDefect = true,
                IsPhaseUndefined = true
            });

            domain.DefectDescription.Add(dir);
            return true;
        }
        private static void OutDebugMessage(Exception exc)
        {

        }

        /// <summary>
        /// Folds any angle into [0, 360), for example -30 to 330 and 390 to 30. The remainder keeps
        /// the sign of the input, so negatives need the extra 360.
        /// </summary>
        internal static double NormalizePhase(double value)
        {
            double res = value % 360.0;

            if (res < 0)
                res += 360.0;

            return res;
        }

        /// <summary>
        /// Builds a phase window of ±diff around a centre of add − shift + 90, normalising both
        /// ends. For example, shift 0, add 180 and diff 30 give a centre of 270 and the range
        /// 240–300.
        /// </summary>
        internal static PdRange CreateRange(double shift, double add, double diff)
        {
            double halfRange = 90.0;
            //X=(-A+B+90)
            var value = (-shift + add + halfRange) % 360;
            if (value < 0)
                value += 360;

            return new PdRange(NormalizePhase(value - diff), NormalizePhase(value + diff));
        }
    }
}
