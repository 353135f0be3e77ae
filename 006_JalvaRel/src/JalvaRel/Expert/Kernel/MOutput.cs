/*
 * Collects everything one evaluation pass produces for the subsystem reached through its MInput:
 * per-channel states and alarm factors, named variables, output values bound to device signals, a
 * state log and an ordered list of report elements. The report methods share one running counter,
 * _order, which stamps each new element. Most of them advance it after adding. ReportRawTable
 * never does, and Report and ReportString do so only when asked, so several elements can share one
 * order value. Texts come from the subsystem's expression table. Images for location results, PRPD
 * data and plots arrive as Base64 strings, from the input's data adapter or from a chart.
 */
namespace Jalvarel.Expert.Kernel
{
    using JalvaRel.Data;
    using JalvaRel.Data.Processing;
    using JalvaRel.PdExpert;
    using JalvaRel.Reporting;
    using netExtensionLib.Charting;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;

    public sealed class MOutput
    {
        private StringBuilder _debugInfo;

        /// <summary>
        /// Filled by AddStateLogEntry; an entry without an owner is never added.
        /// </summary>
        public List<StateLogInfo> StateLog { get; } = new List<StateLogInfo>();

        private readonly MInput _input;

        public MInput Input => _input;

        private bool _isEmpty;

        /// <summary>
        /// Order value for the next report element; only ReportIncreaseOrder, ReportSpace and the
        /// Order setter change it.
        /// </summary>
        private int _order;

        /// <summary>
        /// Written by SetVariable, and by GetVariableOrInvoke when it has to compute a value;
        /// GetVariableOrInvoke itself reads through _input.GetVariable, not from this dictionary.
        /// </summary>
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        /// <summary>
        /// Sub-state per channel; SetState takes the maximum, and ToString prints the states with
        /// channels counted from 1.
        /// </summary>
        private Dictionary<uint, int> _channelStates = new Dictionary<uint, int>();

        public Dictionary<uint, int> ChannelStates {
            get {
                return this._channelStates;
            }
            set {
                this._channelStates = value;
            }
        }

        /// <summary>
        /// One factor per channel; a later SetAlarmFactor call for the same channel replaces the
        /// earlier factor.
        /// </summary>
        private Dictionary<uint, double> _alarmFactors = new Dictionary<uint, double>();
        private readonly List<OutputValue> _outputValues = new List<OutputValue>();
        private readonly ReportElementCollection _reportElements = new ReportElementCollection();

        public MOutput(MInput input)
        {
            _input = input;
        }

        public StringBuilder DebugInfo => _debugInfo;

        public void Debug(object obj)
        {
        }

        public bool FinalizeOldMessage
        {
            get;
            set;
        }

        public Dictionary<string, object> Variables => _variables;

        /// <summary>
        /// A null owner returns without logging, and any exception raised while building or adding
        /// the entry is caught, so nothing reaches the caller.
        /// </summary>
        public void AddStateLogEntry(int state, uint channel, Subsystem owner, string message = null)
        {
            try {
                if (owner == null)
                {
                    return;
                }
                StateLog.Add(new StateLogInfo(state, channel, owner, message));
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Returns the input's variable for key when it is non-null and of type T. Otherwise it
        /// runs variableSelector, stores a non-null result under key in Variables and returns it. A
        /// null result is not stored, and default(T) is returned. Example: the input holds a boxed
        /// int 5 and T is double, so the type test fails and the selector runs.
        /// </summary>
        public T GetVariableOrInvoke<T>(string key, Func<T> variableSelector)
        {
            var variable = _input.GetVariable(key);
            if (variable != null && variable is T) {
                return (T) variable;
            }

            var value = variableSelector();
            if(value != null)
            {
                SetVariable(key, value);
                return value;
            }
            return default;
        }

        /// <summary>
        /// Adds the key or overwrites its value, so a repeated key keeps only the last value.
        /// </summary>
        public void SetVariable(string key, object value)
        {
            if (_variables.ContainsKey(key)) {
                _variables[key] = value;
            }
            else
            {
                _variables.Add(key, value);
            }

        }

        /// <summary>
        /// Inserts or overwrites the factor for the channel; after the AlarmFactors setter swaps
        /// the dictionary, this writes into the new one.
        /// </summary>
        public void SetAlarmFactor(uint channel, double factor)
        {
            if (!_alarmFactors.ContainsKey(channel))
            {
                _alarmFactors.Add(channel, factor);    
            }
            else
            {
                _alarmFactors[channel] = factor;
            }
            
        }

        public Dictionary<uint, double> AlarmFactors
        {
            get
            {
                return _alarmFactors;
            }
            set
            {
                _alarmFactors = value;
            }
        }

        public List<OutputValue> OutputValues => _outputValues;

        /// <summary>
        /// Looks up the internal-device-signal binding for bindingKey and channel and records the
        /// value against that binding's Signal address; when no binding matches, the value is
        /// dropped.
        /// </summary>
        public void AddOutputValue(string bindingKey, uint channel, double value)
        {
            var binding = Input.GetBindingByType(DataBindingType.InternalDeviceSignal, bindingKey, channel);
            if (binding == null)
            {
                return;
            }
            _outputValues.Add(new OutputValue(value, binding.Signal));
        }

        public bool IsEmpty
        {
            get
            {
                return _isEmpty;
            }
            set
            {
                _isEmpty = value;
            }
        }

        /// <summary>
        /// SetState derives this from ChannelStates, but it can also be set directly.
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// Установка состояния на основе подсостояний всех каналов
        /// </summary>
        public void SetState()
        {
            // With no channel states, State keeps its previous value. Example: states {0: 1, 1: 3}
            // give State 3.
            if (ChannelStates.Count > 0) {
                State = ChannelStates.Max(s => s.Value);
            }
        }

        public ReportElementCollection ReportElements => _reportElements;

        public int Order
        {
            get
            {
                return _order;
            }
            set
            {
                _order = value;
            }
        }

        /// <summary>
        /// Localized text for expressionKey from the subsystem's expression table, or null when the
        /// key is absent.
        /// </summary>
        private string GetText(string expressionKey)
        {
            if (Input.Subsystem.Expressions.Values.TryGetValue(expressionKey, out var val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Adds one element whose text is the expression for expressionKey, passed through
        /// string.Format when args are given. An unknown key or an empty result adds nothing, and
        /// so does any exception, such as placeholders that exceed args. Example: "Level {0}" with
        /// args {7} gives "Level 7". The element takes the current order; with increaseOrder set,
        /// the counter then advances.
        /// </summary>
        public void Report(string expressionKey, string group, ElementType type, int? row, int? column, double width, bool increaseOrder, params object[] args)
        {
            try
            {
                if (Input.Subsystem.Expressions.Values.ContainsKey(expressionKey))
                {
                    if (Input.Subsystem.Expressions.Values.TryGetValue(expressionKey, out var expVal))
                    {
                        string text;
                        // Without args the expression is used verbatim, so braces in it need no
                        // escaping.
                        if (args == null || args.Length == 0)
                        {
                            text = expVal;
                        }
                        else
                        {
                            text = string.Format(expVal, args);
                        }

                        if (!string.IsNullOrEmpty(text))
                        {
                            // The width is narrowed to float for WidthIndex; row and column stay
                            // null unless given.
                            var element = new ReportElement(text, ConvertRET(type))
                            {
                                Group = group,
                                Order = _order,
                                Row = row,
                                Column = column,
                                WidthIndex = (float) width
                            };
                            _reportElements.Add(element);
                            if (increaseOrder)
                            {
                                ReportIncreaseOrder();
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Literal-text counterpart of Report: null or empty text adds nothing and leaves the order
        /// unchanged.
        /// </summary>
        public void ReportString(string text, string group, ElementType type, int? row, int? column, double width, bool increaseOrder = true)
        {
            try
            {
                if (!string.IsNullOrEmpty(text))
                {
                    var element = new ReportElement(text, ConvertRET(type))
                    {
                        Group = group,
                        Order = _order,
                        Row = row,
                        Column = column,
                        WidthIndex = (float) width
                    };
                    _reportElements.Add(element);
                    if (increaseOrder)
                    {
                        ReportIncreaseOrder();
                    }
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Shorthand with no row or column, width 1, and the order advanced after the element.
        /// </summary>
        public void Report(string expressionKey, string group, ElementType type, params object[] args)
        {
            Report(expressionKey, group, type, null, null, 1, true, args);
        }

        public void ReportString(string text, string group, ElementType type)
        {
            ReportString(text, group, type, null, null, 1, true);
        }

        /// <summary>
        /// Sets the insert tags and the tag on the most recently added element and does nothing
        /// when the list is empty. The tag is converted by numeric cast, so ElementTag and
        /// ReportElementTag values must line up.
        /// </summary>
        public void ReportTagLast(string insertTag, string insertAfterTag, ElementTag tag = ElementTag.NULL)
        {
            if (_reportElements.Source.Count > 0)
            {
                var last = _reportElements.Source[_reportElements.Source.Count - 1];
                last.InsertTag = insertTag;
                last.InsertAfterTag = insertAfterTag;
                last.Tag = (ReportElementTag)tag;
            }
        }

        /// <summary>
        /// Adds a positioned element at the current order without advancing it, so consecutive
        /// calls build cells that share one order value; exceptions are not caught here.
        /// </summary>
        public void ReportRawTable(string text, ElementType type, int? row, int? column, double width, string group = null)
        {
            if (!string.IsNullOrEmpty(text))
            {
                var element = new ReportElement(text, ConvertRET(type))
                {
                    Group = group,
                    Order = _order,
                    Row = row,
                    Column = column,
                    WidthIndex = (float) width
                };
                _reportElements.Add(element);
            }
        }

        public void ReportIncreaseOrder()
        {
            _order++;
        }

        /// <summary>
        /// Adds an unpositioned element and advances the order; empty text is skipped without
        /// advancing.
        /// </summary>
        public void ReportRaw(string text, ElementType type, string group = null)
        {
            if (!string.IsNullOrEmpty(text))
            {
                var element = new ReportElement(text, ConvertRET(type))
                {
                    Group = group,
                    Order = _order
                };
                _reportElements.Add(element);
                ReportIncreaseOrder();
            }
        }

        /// <summary>
        /// Renders the result as a w by h Base64 image through the input's data adapter; if
        /// rendering throws, the exception is swallowed and no element is added.
        /// </summary>
        public void ReportLocationResult(MotorLocationResult result, double w, double h, string group = null)
        {
            try
            {
                var image = Input.DataAdapter.LocationResultToBase64(result, w, h);
                ReportRaw(image, ElementType.Base64Image, group);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Same pattern for a PRPD image, with the amplitude unit chosen by amplitudeInNanoculons.
        /// </summary>
        public void ReportPRPD(PDDomain domain, double w, double h, string group = null, bool amplitudeInNanoculons = false)
        {
            try
            {
                var settings = new PRPDSettings()
                {
                    AmplitudeInNanoculons = amplitudeInNanoculons
                };
                var image = Input.DataAdapter.PRPDToBase64(domain, w, h, settings);
                ReportRaw(image, ElementType.Base64Image, group);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Builds one chart from all plot items, adds it as a Base64 image whose size is w and h
        /// truncated to ints, and returns the values used per binding key. Any exception returns an
        /// empty dictionary; if the exception comes before drawing, no image is added.
        /// </summary>
        public Dictionary<string, List<ISignalValue>> ReportPlot(ReportPlotCollection plots, double w, double h, string group = null, int fontSize = 9)
        {
            try
            {
                var dict = new Dictionary<string, List<ISignalValue>>();
                var plot = new SChart
                {
                    LegendVisible = true,
                    FontSize = fontSize
                };
                foreach (var item in plots.Items)
                {
                    // An item without values loads history from the input over its Span; an item
                    // with neither values nor a span gets no series.
                    if (item.Values == null)
                    {
                        if (item.Span != null)
                        {
                            item.Values = Input.GetHistory(item.BindingKey, item.Channel, item.Span.Value);
                        }
                    }
                    if (item.Values != null)
                    {
                        // Only the first item for a binding key is recorded; a later item with the
                        // same key, for example on another channel, still gets a series but no
                        // dictionary entry.
                        if (!dict.ContainsKey(item.BindingKey))
                        {
                            // The as-cast stores null when Values is not a List<ISignalValue>.
                            dict.Add(item.BindingKey, item.Values as List<ISignalValue>);
                        }
                        var serie = new SChartSeries
                        {
                            StaticRange = item.StaticRange,
                            StepChange = item.StepChange,
                            Color = item.Color
                        };
                        foreach (var val in item.Values)
                        {
                            serie.Points.Add(new STimePoint(val.Time, val.Value));
                        }
                        // The series title is the localized expression text, or null when the key
                        // is missing.
                        serie.Title = GetText(item.ExpressinKey);
                        serie.AxisKey = item.AxisKey;
                        plot.Series.Add(serie);
                    }
                }
                // If any two items share a color, the chart assigns the colors itself. Example:
                // two plots added without a color both keep the default red, so auto coloring is
                // switched on. The check covers every item, including items that got no series.
                var auto = false;
                foreach (var c in plots.Items.Select(i => i.Color))
                {
                    auto = plots.Items.Count(i => Equals(i.Color, c)) > 1;
                    if (auto)
                    {
                        break;
                    }
                }
                if (auto)
                {
                    plot.SetAutoColor();
                }
                ReportRaw(plot.DrawAsBase64String((int)w, (int)h), ElementType.Base64Image, group);
                return dict;
            }
            catch
            {
                return new Dictionary<string, List<ISignalValue>>();
            }
        }

        /// <summary>
        /// Adds an empty VOID element as a spacer at the current order and advances the counter.
        /// </summary>
        public void ReportSpace(string group = null)
        {
            _reportElements.Add(new ReportElement(string.Empty, ReportElementType.VOID)
            {
                Group = group,
                Order = _order
            });
            _order++;
        }

        /// <summary>
        /// A cast by numeric value, so each ElementType member must have the same number as its
        /// ReportElementType counterpart.
        /// </summary>
        private JalvaRel.Reporting.ReportElementType ConvertRET(ElementType type)
        {
            return (JalvaRel.Reporting.ReportElementType) type;
        }

        /// <summary>
        /// Formats as "key: state" with channel states appended. Example: key "M1", State 3 and
        /// channels {0: 1, 1: 3} give "M1: 3 (1: 1, 2: 3)".
        /// </summary>
        public override string ToString()
        {
            var str = string.Empty;
            if (_channelStates.Count > 0)
            {
                str = " (" + string.Join(", ", _channelStates.Select(s => string.Format("{0}: {1}", s.Key + 1, s.Value))) + ")";
            }
            return string.Format("{0}: {1}{2}", Input.Subsystem.Key, State, str);
        }
    }
}
