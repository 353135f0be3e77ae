/*
 * Keeps a process-wide cache of known tags, read from the mstag.mtc file in the configured working
 * directory, and reads and rewrites the tags stored inside measurement files. Creating an instance
 * registers it as MSTagSource.Current, and the static Current property creates one when the type
 * is first used. SetMeasure picks the measurement that GetTags, GetTagChannels, CanLoad and
 * SetTags work on, and SetTags hands the file writes to background tasks. Cache access and
 * measurement loading and saving share one lock, so background writes and reads do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Server.Diagnostic.Charts;
using Privilix.Portable.DataModel;
using DeviceMeasurement = Privilix.Portable.DataModel.DeviceMeasurement;
using Privilix.Portable.Properties;
using netExtensionLib.Xml;
using System.IO;

namespace Privilix.Portable
{
    public class MSTagManager : IMSTagSource
    {
        public static string MSTAG = "mstag.mtc";
        /// <summary>
        /// Because the constructor assigns MSTagSource.Current, any later instance created with new
        /// replaces this one as the registered source.
        /// </summary>
        public static MSTagManager Current { get; } = new MSTagManager();

        /// <summary>
        /// Null means not loaded yet; Refresh sets it back to null so the next GetAllTags reads the
        /// file again.
        /// </summary>
        private List<MSTag> _allTAgs;

        public void Refresh()
        {
            lock (_lock)
            {
                _allTAgs = null;
            }
        }


        private readonly object _lock = new object();

        public MSTagManager()
        {
            MSTagSource.Current = this;
        }

        public MeasureInfo SelectedMeasurement { get; set; }

        public IEnumerable<MSTag> GetAllTags()
        {
            lock (_lock)
            {
                if (_allTAgs == null)
                {
                    // With no selected measurement, null is returned and the cache stays unloaded,
                    // so a call made after SetMeasure still reads the file.
                    if (SelectedMeasurement == null)
                    {
                        return _allTAgs;
                    }
                    try
                    {
                        var filename = Path.Combine(
                            Settings.Default.WorkingDirectory, MSTAG);
                        // A missing file or any read failure leaves an empty list in the cache,
                        // and the file is not read again until Refresh.
                        if (File.Exists(filename))
                        {
                            _allTAgs = filename.FileDeserializeAs<List<MSTag>>();
                        }
                        else
                        {
                            _allTAgs = new List<MSTag>();
                        }
                    }
                    catch
                    {
                        _allTAgs = new List<MSTag>();
                    }
                }
                return _allTAgs;
            }
        }

        public void SetMeasure(MeasureInfo info)
        {
            SelectedMeasurement = info;
        }

        /// <summary>
        /// Returns at once when no measurement is selected. The current selection is captured in
        /// the task argument, so a later SetMeasure does not redirect this write.
        /// </summary>
        public void SetTags(IEnumerable<MSTag> tag, int channel, int mod, bool remove)
        {
            if (SelectedMeasurement == null)
            {
                return;
            }
            Task.Factory.StartNew(ProcessTag, new Tuple<MeasureInfo, IEnumerable<MSTag>, int, int, bool>(SelectedMeasurement, tag, channel, mod, remove));

            // set for another measure
            var others = SwitchControl.Current.AddedItems
                .Where(i => i.FileName != SelectedMeasurement.FileName)
                .ToArray();
            // Every item in SwitchControl.Current.AddedItems whose file name differs from the
            // selected one gets the same tags in one separate task; it runs alongside the first
            // task but waits on the same lock in ProcessTag.
            if (others.Length > 0)
            {
                Task.Factory.StartNew(ProcessOthers,
                    others.Select(o => new Tuple<MeasureInfo, IEnumerable<MSTag>, int, int, bool>(o, tag, channel, mod, remove)).ToArray());
            }

        }

        private void ProcessOthers(object state)
        {
            if (state is IEnumerable<object> val)
            {
                foreach (var o in val)
                {
                    ProcessTag(o);
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed, so a failed load or save ends silently.
        /// </summary>
        private void ProcessTag(object state)
        {
            lock (_lock)
            {
                try
                {
                    if (state is Tuple<MeasureInfo, IEnumerable<MSTag>, int, int, bool> args)
                    {
                        var measurement = DeviceMeasurement.Load(args.Item1);
                        if (measurement == null)
                        {
                            return;
                        }
                        // Replaces rather than merges: tags of this channel with the requested mod
                        // are removed, then copies of the supplied tags are added with Key set to
                        // the channel and Mod to the requested mod; only Val and Tag come from the
                        // input.
                        foreach (var itm in measurement.Tags.Where(i => i.Key == args.Item3 && i.Mod == args.Item4)
                            .ToArray())
                        {
                            measurement.Tags.Remove(itm);
                        }
                        var tgs = args.Item2.Select(s => new MSTag
                        {
                            Key = args.Item3,
                            Val = s.Val,
                            Tag = s.Tag,
                            Mod = args.Item4,
                        }).ToArray();
                        measurement.Tags.AddRange(tgs);
                        // Tags on this channel still at mod 0 move to the other mod: a request for
                        // mod 1 sends them to 2, and any other request, 0 included, sends them to
                        // 1. With mod 0 the tags just added also have Mod 0, so they end up at mod
                        // 1 too.
                        var anotherMod = args.Item4 == 1 ? 2 : 1;
                        foreach (var tag in
                            measurement.Tags.Where(i => i.Key == args.Item3 && i.Mod == 0)
                                .ToArray())
                        {
                            tag.Mod = anotherMod;
                        }
                        measurement.FileSerializeAs(args.Item1.FileName);
                        // The shared list is only updated and saved when it is already loaded;
                        // entries are matched by Tag and Val, so a tag known under another channel
                        // or mod is not added twice.
                        if (_allTAgs != null)
                        {
                            foreach (var tag in tgs)
                            {
                                if (_allTAgs.FirstOrDefault(t => t != null && t.Tag == tag.Tag && t.Val == tag.Val) ==
                                    null)
                                {
                                    _allTAgs.Add(tag);
                                }
                            }
                            _allTAgs.FileSerializeAs(Path.Combine(
                            Settings.Default.WorkingDirectory, MSTAG));
                        }
                        args.Item1.CheckHasTags();
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the measurement cannot be loaded. The result is
        /// lazy, so the grouping in EnumerateTags runs when the caller enumerates it, after the
        /// lock is released.
        /// </summary>
        public IEnumerable<MSTag> GetTags(int mod)
        {
            lock (_lock)
            {
                if (SelectedMeasurement == null)
                {
                    return null;
                }
                var measurement = DeviceMeasurement.Load(SelectedMeasurement);
                if (measurement == null)
                {
                    return null;
                }

                return EnumerateTags(measurement.Tags, mod, i => i.Key, i => i.Mod, (m, t) => t.Clone(m));
            }
        }

        /// <summary>
        /// Yields at most one item per channel. Items of a channel are tried from highest mod down:
        /// the first with mod 0 is cloned with the requested mod, the first with exactly that mod
        /// is returned as is. Example: mods 2, 1 and 0 give the mod 1 item for a request of 1 and a
        /// clone of the mod 0 item for 3; a channel with only mod 2 gives nothing for 1.
        /// </summary>
        private IEnumerable<T> EnumerateTags<T>(
            IEnumerable<T> measurement,
            int mod,
            Func<T, int> channelSelector,
            Func<T, int> modSelector,
            Func<int, T, T> cloneSelector)
        {
            if (measurement == null)
            {
                yield break;
            }
            foreach (var grouping in measurement.GroupBy(
                t => channelSelector(t)))
            {
                foreach (var prop in grouping.Select(t => new { Tag = t, Mod = modSelector(t) })
                    .OrderByDescending(t => t.Mod))
                {
                    if (prop.Mod == 0)
                    {
                        // we should set tag mod for add item
                        var cloned = cloneSelector(mod, prop.Tag);
                        yield return cloned;
                        break;
                    }
                    if (prop.Mod == mod)
                    {
                        yield return prop.Tag;
                        break;
                    }

                }

            }

        }

        /// <summary>
        /// Loading is allowed when nothing is selected, and otherwise refused only for measurements
        /// marked Runtime.
        /// </summary>
        public bool CanLoad()
        {
            var measure = SelectedMeasurement;
            if (measure == null)
            {
                return true;
            }
            return measure.Attribute != MeasureAttribute.Runtime;
        }

        /// <summary>
        /// Returns null without a selection. When no channel has mod 0 the array comes back
        /// unfiltered with all mods; otherwise it is reduced to one entry per channel as in
        /// GetTags, with mod 0 entries cloned under the requested mod cast to a byte.
        /// </summary>
        public TagCgannel[] GetTagChannels(int mod)
        {
            var channels = SelectedMeasurement?.GetTagCannelsSync();
            if (channels != null)
            {
                var hasModZero = false;
                for (var i = 0; i < channels.Length; i++)
                {
                    if (channels[i].Mod == 0)
                    {
                        hasModZero = true;
                        break;
                    }
                }
                if (hasModZero)
                {
                    return EnumerateTags(channels, mod, i => i.Channel, i => i.Mod, (m, t) => t.Clone((byte)m)).ToArray();
                }
            }
            return channels;
        }
    }
}
