/*
 * Collects each subsystem's output under its key and turns the outputs into one flat, ordered
 * report. ReorderInGroups groups non-empty outputs by subsystem Group and numbers their elements
 * in sequence, moving tagged elements behind their anchors. ReorderReport, called by
 * SubsystemCollection.Execute after Result is filled, then drops repeated grouped elements and
 * shifts orders by the group's highest ReportOrder. When a subsystem in the group defines a
 * GroupReportHeader, it also writes a header block with measure time, lock lines and overall
 * state. It also sets Type from the lock entries. Finally, runs of blank lines at the end are cut
 * down.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JalvaRel.Reporting;

namespace Jalvarel.Expert.Kernel
{
    public sealed class SubsystemCollectionOutput
    {
        /// <summary>
        /// Null until ReorderReport runs; OrderedReport uses this to choose between the built
        /// report and the raw elements.
        /// </summary>
        List<ReportElement> _orderedReport = null;

        public SubsystemCollectionOutput(CallerInfo caller)
        {
            Caller = caller;
        }

        /// <summary>
        /// Stays at the enum default unless ReorderReport sees lock entries.
        /// </summary>
        public SubsystemCollectionOutputType Type { get; private set; }

        public CallerInfo Caller { get; private set; }

        Dictionary<string, MOutput> _result = new Dictionary<string, MOutput>();

        public Dictionary<string, MOutput> Result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
            }
        }

        /// <summary>
        /// Returns one list per subsystem Group and rewrites each element's Order to a running
        /// number within that group. Elements that share an Order inside one subsystem get the same
        /// number. Subsystems follow one another by ReportOrder. Example: elements with Order 0, 0,
        /// 1 become 0, 0, 1 and the next subsystem starts at 2. Element objects are changed in
        /// place.
        /// </summary>
        Dictionary<string, List<ReportElement>> ReorderInGroups()
        {
            Dictionary<string, List<ReportElement>> ret = new Dictionary<string, List<ReportElement>>();

            foreach (var gr in this.Result.Values.Where(v => (!v.IsEmpty)).
                                            Select(v => new { Group = v.Input.Subsystem.Group, Elements = v.ReportElements, Order = v.Input.Subsystem.ReportOrder, ExternalId = v.Input.Subsystem.ExternalId })
                                            .GroupBy(v => v.Group))
            {
                List<ReportElement> grResult;
                if (!ret.TryGetValue(gr.Key, out grResult))
                {
                    grResult = new List<ReportElement>();
                    ret.Add(gr.Key, grResult);
                }

                // Elements that name an InsertAfterTag are held back from normal placement. They
                // appear only right after an element whose InsertTag matches, so one whose tag
                // never matches is left out.
                var tags = gr.SelectMany(v => v.Elements).Where(e => !string.IsNullOrEmpty(e.InsertAfterTag)).ToArray();
                int order = 0;
                foreach (var grOrder in gr.OrderBy(r => r.Order))
                {
                    foreach (var gridOrder in grOrder.Elements.OrderBy(e => e.Order).GroupBy(e => e.Order))
                    {
                        foreach (var progrOrder in gridOrder)
                        {
                            if (!tags.Contains(progrOrder))
                            {
                                // Stamps the owning subsystem's ExternalId onto each element it
                                // places.
                                progrOrder.SubsysyemKey = grOrder.ExternalId;
                                progrOrder.Order = order;
                                grResult.Add(progrOrder);

                                if (!string.IsNullOrEmpty(progrOrder.InsertTag))
                                {
                                    // The match ignores case. Each inserted element gets the next
                                    // number, and the end of the Order group adds one more.
                                    // Example: an anchor at 0 followed by one tagged element gives
                                    // the anchor 0, the tagged element 1, and the next Order group
                                    // starts at 2.
                                    foreach (var nf in tags.Where(r => r.InsertAfterTag.Equals(progrOrder.InsertTag, StringComparison.InvariantCultureIgnoreCase)).OrderBy(r => r.Order).ToArray())
                                    {
                                        order++;
                                        nf.Order = order;
                                        grResult.Add(nf);
                                    }
                                }
                            }

                        }
                        order++;
                    }

                }
            }

            return ret;
        }

        /// <summary>
        /// Builds _orderedReport group by group. Elements with no element Group keep their relative
        /// order under a fresh running number. Elements that share an element Group are gathered at
        /// the position where that group first appears, and the group is then recorded so later
        /// members are skipped.
        /// </summary>
        internal void ReorderReport(SubsystemCollection collection, List<ExpertStateLock> lockedStates, CallerInfo callerInfo)
        {
            _orderedReport = new List<ReportElement>();
            bool addednl = false;
            foreach (var groupResults in ReorderInGroups())
            {
                List<ReportElement> orderedReports = groupResults.Value;
                // Maps each handled element Group, ignoring case, to the first non-empty Text
                // found among its members.
                Dictionary<string, string> removedDuplicates = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                int order = 0;
                List<ReportElement> resOrderedReports = new List<ReportElement>();
                foreach (var byOrder in orderedReports.GroupBy(e => e.Order))
                {
                    foreach (var element in byOrder)
                    {
                        if (!string.IsNullOrEmpty(element.Group))
                        {
                            string existedGroup;
                            if (!removedDuplicates.TryGetValue(element.Group, out existedGroup))
                            {
                                var allGroups = orderedReports.Where(o => (!string.IsNullOrEmpty(o.Group)) && o.Group.Equals(element.Group, StringComparison.InvariantCultureIgnoreCase));
                                // A grouped set is written only when at least one member has a
                                // nonzero Tag. If none does, nothing is recorded, and every member
                                // is left out of the result.
                                if (allGroups.Any(g => g.Tag != 0))
                                {
                                    foreach (var allGroupsFirstElement in allGroups.GroupBy(o => o.Order))
                                    {
                                        foreach (var o in allGroupsFirstElement.OrderBy(g => g.Order))
                                        {
                                            // A member whose Text equals the group's first
                                            // non-empty Text is dropped, so a repeated group title
                                            // appears once. Members with empty Text are always
                                            // kept.
                                            if (string.IsNullOrEmpty(existedGroup) || (!existedGroup.Equals(o.Text, StringComparison.InvariantCultureIgnoreCase)))
                                            {
                                                if (!string.IsNullOrEmpty(o.Text))
                                                {
                                                    if (string.IsNullOrEmpty(existedGroup))
                                                    {
                                                        existedGroup = o.Text;
                                                    }
                                                }
                                                o.Order = order;
                                                resOrderedReports.Add(o);
                                            }

                                        }
                                        order++;
                                    }

                                    removedDuplicates.Add(element.Group, existedGroup);
                                }
                            }
                        }
                        else
                        {
                            element.Order = order;
                            resOrderedReports.Add(element);
                        }
                        
                    }
                    order++;
                }

                var s = collection.Subsystems.Where(sub => sub.Group == groupResults.Key);
                // The highest ReportOrder in the group becomes the offset that places this group's
                // elements after lower-ordered report content.
                var lastOrdered = s.OrderByDescending(g => g.ReportOrder).FirstOrDefault();
                if (lastOrdered != null)
                {
                    var result = resOrderedReports;
                    if (result.Any())
                    {
                        var groupHeaderProvider = s.Where(d => d.GroupReportHeader.IsDefined).FirstOrDefault();
                        // Without a header provider, the elements are only shifted by the offset
                        // and appended in Order.
                        if (groupHeaderProvider == null)
                        {
                            foreach (var r in result.OrderBy(g => g.Order))
                            {
                                r.Order += lastOrdered.ReportOrder;
                                _orderedReport.Add(r);
                            }
                        }
                        else
                        {
                            var e = this.Result.Where(r => (!r.Value.IsEmpty) && (r.Value.Input.Subsystem.Group == groupResults.Key));
                            if (e.Any())
                            {
                                var ci = e.Select(r => r.Value.Input.CallerInformation).FirstOrDefault();
                                if (ci != null)
                                {
                                    int currentState = 0;
                                    // The overall state is the State-type subsystem's state when
                                    // one produced output, and otherwise the highest state of any
                                    // output in the group.
                                    var isState = e.Where(r => r.Value.Input.Subsystem.Type == SubsystemType.State).Select(r => r.Value).FirstOrDefault();
                                    if (isState == null)
                                    {
                                        currentState = e.Max(r => r.Value.State);
                                    }
                                    else
                                    {
                                        currentState = isState.State;
                                    }

                                    string header = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.Title);
                                    // The measure-time expression is a format string; {0} receives
                                    // the caller's Time.
                                    string headerMeasure = string.Format(groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.MeasureTime), ci.Time);

                                    string headerOk = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.Ok);
                                    string headerWarn = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.Warning);
                                    string headerAlarm = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.Alarm);

                                    if (!string.IsNullOrEmpty(groupHeaderProvider.GroupReportHeader.DeviceTitleExtension))
                                    {
                                        string groupExt = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.DeviceTitleExtension);
                                        if (!string.IsNullOrEmpty(groupExt))
                                        {
                                            // The extension expression passes through CharReplacer
                                            // and is then formatted with the device title as {0},
                                            // and appended to the title.
                                            header += String.Format(CharReplacer.ReplaceCharacters(groupExt), this.Caller.DeviceTitle);
                                        }
                                    }

                                    int ord = lastOrdered.ReportOrder;
                                    // Every header block except the first one in the report is
                                    // preceded by a blank line.
                                    if (addednl)
                                    {
                                        AddElement(string.Empty, ord++, ReportElementType.VOID);
                                    }
                                    addednl = true;

                                    AddElement(header, ord++, ReportElementType.HEADER);
                                    AddElement(string.Empty, ord++, ReportElementType.VOID);
                                    AddElement(headerMeasure, ord++, ReportElementType.TEXT);
                                    AddElement(string.Empty, ord++, ReportElementType.VOID);

                                    // Lock lines are written only when the header defines a
                                    // locked-state format and locks were passed in.
                                    if (lockedStates != null && groupHeaderProvider.GroupReportHeader.IsLockedStateDefined)
                                    {
                                        int locksModified = 0;
                                        int locksReleased = 0;
                                        foreach (var l in lockedStates)
                                        {
                                            try
                                            {
                                                var channelName = callerInfo.DeviceTitle + "/" + callerInfo.ChannelName(l.Channel);
                                                if (l.State > 0)
                                                {
                                                    // A lock raises the overall state only when it is
                                                    // higher. Example: state 1 with a lock of 2 gives 2
                                                    // and counts as modified, while a lock of 1 on state
                                                    // 2 is still listed but not counted.
                                                    if (l.State > currentState)
                                                    {
                                                        currentState = l.State;
                                                        locksModified++;
                                                    }
                                                    string lockedBy;
                                                    string format = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.StateLock);
                                                    // State 1 is shown with the warning lock label, 2
                                                    // with the alarm lock label, and any other positive
                                                    // value with the ok lock label.
                                                    switch (l.State)
                                                    {
                                                        case 1:
                                                            lockedBy = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.WarningLock);
                                                            break;
                                                        case 2:
                                                            lockedBy = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.AlarmLock);
                                                            break;
                                                        default:
                                                            lockedBy = groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.OkLock);
                                                            break;
                                                    }
                                                    // Format arguments: {0} device/channel name, {1}
                                                    // lock label, {2} caller, {3} comment, {4} time.
                                                    string hl = string.Format(format, channelName, lockedBy, l.Caller, l.Comment, l.Time.ToString());
                                                    AddElement(hl, ord++, ReportElementType.TEXT);
                                                    AddElement(string.Empty, ord++, ReportElementType.VOID);
                                                }
                                                else
                                                {
                                                    // A lock with State 0 or below is a release line.
                                                    // Its format takes {0} channel, {1} caller, {2}
                                                    // comment and {3} time.
                                                    string hl = string.Format(groupHeaderProvider.Expressions.Get(groupHeaderProvider.GroupReportHeader.LockRelease), channelName, l.Caller, l.Comment, l.Time.ToString());
                                                    AddElement(hl, ord++, ReportElementType.TEXT);
                                                    AddElement(string.Empty, ord++, ReportElementType.VOID);
                                                    locksReleased++;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        // Releases with no state-raising lock mark the output as
                                        // UserUnlock, and any state-raising lock marks it as
                                        // UserLock. Example: one release plus a lock of 1 on state
                                        // 2 gives UserUnlock.
                                        if ((locksReleased > 0) && (locksModified == 0) )
                                        {
                                            this.Type = SubsystemCollectionOutputType.UserUnlock;
                                        }
                                        else if(locksModified > 0)
                                        {
                                            this.Type = SubsystemCollectionOutputType.UserLock;
                                        }
                                    }

                                    // The summary line picks warning for 1, alarm for 2, and ok
                                    // for anything else, including 0.
                                    switch (currentState)
                                    {
                                        case 1:
                                            AddElement(headerWarn, ord++, ReportElementType.INTERNAL_HEADER);
                                            break;
                                        case 2:
                                            AddElement(headerAlarm, ord++, ReportElementType.INTERNAL_HEADER);
                                            break;
                                        default:
                                            AddElement(headerOk, ord++, ReportElementType.INTERNAL_HEADER);
                                            break;
                                    }
                                    AddElement(string.Empty, ord++, ReportElementType.VOID);

                                    foreach (var r in result)
                                    {
                                        // The group's elements are shifted past the header block,
                                        // so they follow it in Order.
                                        r.Order = r.Order + ord;
                                        _orderedReport.Add(r);
                                    }
                                }
                            }
                        }
                        
                    }
                }
                
            }

            TrimReportend();
        }

        /// <summary>
        /// Cuts a trailing run of blank elements down to one by walking back from the end while two
        /// neighbours are both void. Example: text, void, void, void becomes text, void. Index 0 is
        /// never removed.
        /// </summary>
        private void TrimReportend()
        {
            try
            {
                if (_orderedReport.Count > 1)
                {
                    List<ReportElement> rep = new List<ReportElement>();
                    for (int i = _orderedReport.Count - 1; i > 0; i--)
                    {
                        if (_orderedReport[i].IsVoid() && _orderedReport[i-1].IsVoid())
                        {
                            rep.Add(_orderedReport[i]);
                            continue;
                        }

                        break;
                    }

                    foreach (var rem in rep)
                    {
                        _orderedReport.Remove(rem);
                    }
                }
            }
            catch
            {
            }
        }

        private void AddElement(string text, int order, ReportElementType type)
        {
            _orderedReport.Add(new ReportElement() { Order = order, Text = text, Type = type });
        }

        /// <summary>
        /// Returns the built list in insertion order. Before ReorderReport has run, it returns all
        /// raw elements of every output sorted by their own Order.
        /// </summary>
        public IEnumerable<ReportElement> OrderedReport
        {
            get
            {
                if (_orderedReport != null)
                {
                    return _orderedReport;
                }

                return this.Result.Values.SelectMany(v => v.ReportElements).OrderBy(e => e.Order);
            }
        }
    }
}
