/*
 * Tracks which channels of a measurement are shown: the channels the measurement allows, a working
 * set of enabled ones, and a session id. SetEnabledChannels reads the allowed list from the
 * measurement header and reconciles it with the current selection. For one plugin browser, this
 * list comes from the matrix when the header lacks it. Switch then changes the selection, either
 * by an explicit choice or by stepping up or down through the allowed list. Both methods lock on
 * _enabledChannels; default filling and stepping keep at most six channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privilix.Portable.DataModel {
    public class ChannelSwitchInfo {
        /// <summary>
        /// Also serves as the lock for selection changes; the list instance itself is never
        /// replaced.
        /// </summary>
        private readonly List<UInt32> _enabledChannels = new List<uint>();
        /// <summary>
        /// Stays null until SetEnabledChannels finds header data with enabled channels.
        /// </summary>
        private UInt32[] _allowedChannels;

        public UInt32[] AllowedChannels {
            get {
                return _allowedChannels;
            }
        }

        public List<UInt32> EnabledChannels {
            get {
                return _enabledChannels;
            }
        }

        private Guid _session = Guid.Empty;

        public Guid Session {
            get {
                return _session;
            }
            set {
                _session = value;
            }
        }

        public async Task SetEnabledChannels(MeasureInfo info, IDeviceMeasureBrowser browser) {
            bool fill = true;
            if(info.HeaderParameters == null) {
                // The header is loaded on a worker thread only when it is not yet present on the
                // info.
                info.HeaderParameters = await Task.Run(() => info.LoadHeaderParameters());
            }
            if(info.IsRecOrTest()) {
                if(info.HeaderParameters == null || info.HeaderParameters.EnabledChannels == null) {
                    // GIS-DM: можно получить матрицу, в которой эти данные есть, выдернуть оттуда включённые каналы, 
                    // заполнить ими HeaderParameters.EnabledChannels и дальше функция пойдет своим чередом.
                    if(browser is Plugins.CDM6153045Plugin) {
                        if(info.HeaderParameters == null) {
                            info.HeaderParameters = new MeasureHeaderParameters();
                        }
                        // The matrix is loaded off the calling thread; its enabled entries give
                        // the channel list, cast to ushort with duplicates removed.
                        var matrix = await Task.Run(delegate () {
                            bool cached;
                            return Plugins.GisDMBrowser.LoadMatrix(info, out cached);
                        });
                        if(matrix == null) {
                            // Without a matrix, the call ends and leaves the selection as it was.
                            return;
                        }
                        info.HeaderParameters.EnabledChannels = matrix.Where(i => i.IsEnabled).Select(i => (ushort)i.Channel).Distinct().ToArray();
                    }
                }
            }
            if(info.HeaderParameters == null || info.HeaderParameters.EnabledChannels == null) {
                return; //кривое измерение
            }
            lock(_enabledChannels) {
                var allowedChannels = info.HeaderParameters.EnabledChannels.Select(c => (uint)c).ToArray();
                // True when every enabled channel is still allowed, and trivially true when
                // nothing is enabled.
                var newParamsIncludeAll = _enabledChannels.Intersect(allowedChannels).Count() == _enabledChannels.Count;
                // A longer allowed list that drops an enabled channel resets the selection; for
                // example, with 4 old allowed channels, 8 new ones and enabled {9} missing from
                // them, the selection is cleared and refilled with the first six new channels.
                if(_allowedChannels != null && allowedChannels.Length > _allowedChannels.Length && !newParamsIncludeAll) {
                    _enabledChannels.Clear();
                    _allowedChannels = allowedChannels;
                }
                else if(_enabledChannels.Count > 0 & newParamsIncludeAll) {
                    _allowedChannels = allowedChannels;
                    fill = false;
                }
                else if(_allowedChannels == null || !allowedChannels.SequenceEqual(_allowedChannels)) {
                    _enabledChannels.Clear();
                    _allowedChannels = allowedChannels;
                }
                // fill is false only in the keep-selection branch, and FillEnabledChannels acts
                // only on an empty list anyway.
                if(fill) {
                    FillEnabledChannels();
                }
            }
        }

        private void FillEnabledChannels() {
            if(_enabledChannels.Count == 0 && _allowedChannels != null) {
                // Takes the first six allowed channels in their stored order; allowed {2,4,6}
                // gives {2,4,6}, and ten allowed channels give the first six.
                for(int i = 0; i < Math.Min(6, _allowedChannels.Length); i++) {
                    _enabledChannels.Add(_allowedChannels[i]);
                }
            }
        }

        /// <summary>
        /// Если передаётся mode = Selection, надо проверить результат НЕ с тем, что передали, а с EnabledChannels, так как 
        /// туда помещяется только те каналы, которые можно выделить из списка selected и из списка доступных каналов.
        /// </summary>
        /// <param name="selection"></param>
        public bool Switch(ChannelSelectionMode mode, uint[] selection) {
            lock(_enabledChannels) {
                if(_enabledChannels.Count == 0) {
                    // заполняет _enabledChannels первыми 6 каналами
                    FillEnabledChannels();
                    return true;
                }
                if(mode == ChannelSelectionMode.Selection) {
                    if(selection == null) {
                        return false;
                    }
                    // The same set in any order counts as no change and returns false.
                    if(selection.OrderBy(c => c).SequenceEqual(_enabledChannels.OrderBy(c => c))) {
                        return false;
                    }
                    else {
                        bool result = false;
                        // The selection becomes the chosen channels that are allowed, in ascending
                        // order; selection {3,9} with allowed 1..6 gives {3} and true, and if none
                        // is allowed the selection is left empty and false is returned.
                        _enabledChannels.Clear();
                        foreach(var i in selection.OrderBy(a => a)) {
                            if(_allowedChannels.Contains(i)) {
                                _enabledChannels.Add(i);
                                result = true;
                            }
                        }
                        return result;
                    }
                }
                var UpOrUp_Multiple = mode == ChannelSelectionMode.UpOne || mode == ChannelSelectionMode.UpMultiple;
                var UpMultipleOrDownMultiple = mode == ChannelSelectionMode.UpMultiple || mode == ChannelSelectionMode.DownMultiple;
                uint min = 0, max = 0;
                if(_enabledChannels.Count > 0) {
                    min = _enabledChannels.Min();
                    max = EnabledChannels.Max();
                }
                List<uint> tmpEnabled;
                // фактически - выбор списка каналов
                // передается предыдущий максимум/минмум и список допустимых для тр25 измерений
                // по нему определяется следующий набор каналов новых для вовыделяемого измерения
                if(UpMultipleOrDownMultiple) {
                    // Multiple steps take allowed channels beyond the current range (above max or
                    // below min). Single steps take those beyond the opposite edge (above min or
                    // below max), so the window slides by one. With allowed 1..10 and enabled
                    // 3..8, UpOne gives candidates 4..10, and DownOne gives 7 down to 1.
                    if(UpOrUp_Multiple) {
                        tmpEnabled = AllowedChannels.Where(c => c > max).OrderBy(c => c).ToList();
                    }
                    else {
                        tmpEnabled = AllowedChannels.Where(c => c < min).OrderByDescending(c => c).ToList();
                    }
                }
                else {
                    if(UpOrUp_Multiple) {
                        tmpEnabled = AllowedChannels.Where(c => c > min).OrderBy(c => c).ToList();
                    }
                    else {
                        tmpEnabled = AllowedChannels.Where(c => c < max).OrderByDescending(c => c).ToList();
                    }
                }
                // определяем число каналов для переключения
                var newCount = 6;
                // No allowed channel lies in that direction, so nothing changes and false is
                // returned.
                if(tmpEnabled.Count == 0) {
                    return false;
                }
                var intersect = tmpEnabled.Intersect(_enabledChannels);
                // If every candidate is already enabled, the window cannot move; enabled 5..10
                // with allowed 1..10 and UpOne gives candidates 6..10, all of them enabled.
                if(intersect.Count() == tmpEnabled.Count) {
                    return false;
                }
                // Fewer than six candidates are topped up with enabled channels nearest the moving
                // edge. With allowed 1..10 and enabled 3..8, UpMultiple gives 9,10, adds 8,7,6,5,
                // and ends as 5..10.
                if(tmpEnabled.Count < newCount) {
                    // fill color range with older values
                    if(UpOrUp_Multiple) {
                        foreach(var i in _enabledChannels.OrderByDescending(c => c)) {
                            if(!tmpEnabled.Contains(i)) {
                                tmpEnabled.Add(i);
                                if(tmpEnabled.Count >= newCount) {
                                    break;
                                }
                            }
                        }
                    }
                    else {
                        foreach(var i in _enabledChannels.OrderBy(c => c)) {
                            if(!tmpEnabled.Contains(i)) {
                                tmpEnabled.Add(i);
                                if(tmpEnabled.Count >= newCount) {
                                    break;
                                }
                            }
                        }
                    }
                    tmpEnabled.Sort();
                }
                var newEnabled = new List<uint>();
                // Keeps the first six candidates; for an unsorted down step, these are the six
                // highest below the edge, so DownOne in the example above keeps 7..2.
                while(tmpEnabled.Count > 0) {
                    newEnabled.Add(tmpEnabled[0]);
                    tmpEnabled.RemoveAt(0);
                    if(newEnabled.Count >= newCount) {
                        break;
                    }
                }
                if(newEnabled.Count == 0) {
                    return false;
                }
                _enabledChannels.Clear();
                // The stored selection is always ascending.
                _enabledChannels.AddRange(newEnabled.OrderBy(i => i));
                return true;
            }
        }

        private void FillTo(List<int> newEnabledChannels, UInt32[] enabledChannels, bool up) {
        }

        private static void CheckChannelNumbers(List<int> enabled, UInt32[] allowed, bool up) {
            if(up) {
                while(enabled.Max() > allowed.Max()) {
                    for(int i = 0; i < enabled.Count; i++) {
                        enabled[i]--;
                    }
                }
            }
            else {
                while(enabled.Min() < 0) {
                    for(int i = 0; i < enabled.Count; i++) {
                        enabled[i]++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy of the selection, or null rather than an empty array when nothing is
        /// enabled.
        /// </summary>
        public UInt32[] GetEnabledChannels() {
            lock(_enabledChannels) {
                if(_enabledChannels.Count == 0) {
                    return null;
                }
                return _enabledChannels.ToArray();
            }
        }
    }
}
