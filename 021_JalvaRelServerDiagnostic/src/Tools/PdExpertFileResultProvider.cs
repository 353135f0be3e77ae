/*
 * Answers expert analysis requests from a settings file instead of the server: the first .pdes
 * file in the application directory, or the static Filepath when it is set. Settings are
 * deserialized once per instance and then reused, while the static EquipmentType is applied on
 * each read. Before each analysis, SetForceShift rewrites the settings' triple-shift list, so the
 * list reflects only the latest call.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.Data;
    using JalvaRel.PdExpert;
    using netExtensionLib.Xml;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class PdExpertFileResultProvider : IPdExpertResultProvider
    {
        /// <summary>
        /// Static and shared by all instances; it is copied onto the settings every time
        /// GetSettings runs.
        /// </summary>
        public static GeneralEquipmentType EquipmentType { get; set; } = GeneralEquipmentType.Undefined;

        static String filepath = null;
        private PdExpertSettings _settings;

        public static String Filepath { get { return filepath; } set { filepath = value; } }

        public PdExpertSettings GetSettings()
        {
            try
            {
                if (_settings == null)
                {
                    // Filepath overrides the directory search when set. Once _settings is loaded,
                    // later changes to Filepath have no effect for this instance.
                    String settingFile = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.pdes").FirstOrDefault();
                    if (!String.IsNullOrEmpty(filepath))
                        settingFile = filepath;
                    if (!String.IsNullOrEmpty(settingFile))
                    {
                        _settings = settingFile.FileDeserializeAs<PdExpertSettings>();
                    }
                    else
                        return null;
                }
                // If deserialization yields null, the next call tries again.
                if (_settings != null)
                    _settings.CurrentEquipmentType = EquipmentType;
                return _settings;
            }
            catch { return null; }
        }

        public IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, long deviceId, ProcessingMode mode, out PdExpertResult result, bool force120Shift, bool useFilters)
        {
            result = null;
            try
            {
                List<ResultDescription> list = new List<ResultDescription>();
                JalvaRel.PdExpert.PdExpert expert = new JalvaRel.PdExpert.PdExpert() { Mode = mode, UseFilters = useFilters };
                PdExpertSettings settings = this.GetSettings();
                if (settings != null)
                {
                    // Only enabled channels take part in choosing the shift channels.
                    SetForceShift(force120Shift, all.Where(c => c.IsEnabled), settings);

                    result = expert.Analize(all, settings);

                    if (result != null)
                        list.AddRange(result.GetResultDescription(true));
                }
                // Unlike the database provider, this returns the descriptions without reducing
                // them to one per domain.
                return list;
            }
            catch { return new ResultDescription[] { }; }
        }



        #region ForceShift
        /// <summary>
        /// Per-channel PdExpertForce120Shift values win: if any channel has one, only the channels
        /// set to true are marked and force is ignored. Otherwise force marks every channel.
        /// Example: channel 1 true, channel 2 false and channel 3 unset, with force true, marks
        /// only channel 1.
        /// </summary>
        private void SetForceShift(bool force, IEnumerable<PdChannel<IComplexPulse>> channels, PdExpertSettings settings)
        {
            try
            {
                settings.TripeShiftChannels.Clear();
                var ch120 = channels.Where(c => c.PdExpertForce120Shift.HasValue);
                if (ch120.Any())
                {
                    foreach (var c in ch120)
                    {
                        if (c.PdExpertForce120Shift.Value)
                            settings.TripeShiftChannels.Add((uint)c.Number);
                    }
                }
                else
                {
                    if (force)
                    {
                        foreach (var c in channels)
                            settings.TripeShiftChannels.Add((uint)c.Number);
                    }
                }
            }
            catch { }
        }
        #endregion


        public IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, IEnumerable<IComplexPulse> filtered, long deviceId, int channel, bool useFilters, out PdExpertResult result, bool force120Shift)
        {
            result = null;
            try
            {
                PdExpertSettings settings = this.GetSettings();
                {
                    if (settings != null)
                    {


                        JalvaRel.PdExpert.PdExpert expert = new JalvaRel.PdExpert.PdExpert() { UseFilters = useFilters };
                        var ch = all.FirstOrDefault(c => c.Number == channel);
                        // SelectChannel wraps the single channel so the shift rule sees only that
                        // channel, which also drops marks left on other channels by earlier calls.
                        SetForceShift(force120Shift, SelectChannel(ch), settings);

                        PDDomain gr = new PDDomain(channel, ch, filtered);
                        gr.DefectDescription.AddRange(expert.Analize(gr, settings, settings.TripeShiftChannels.Contains((uint)channel), ExpertUsage.All));
                        result = new PdExpertResult(settings);
                        result.AddDomain(channel, gr);
                        return result.GetResultDescription(true);
                    }
                    else
                        return null;
                }
            }
            catch { return new ResultDescription[] { }; }
        }

        private static IEnumerable<PdChannel<IComplexPulse>> SelectChannel(PdChannel<IComplexPulse> channel)
        {
            yield return channel;
        }

        /// <summary>
        /// deviceId is ignored; every device gets the same file settings.
        /// </summary>
        public PdExpertSettings GetSettings(long deviceId)
        {
            return this.GetSettings();
        }
    }



}
