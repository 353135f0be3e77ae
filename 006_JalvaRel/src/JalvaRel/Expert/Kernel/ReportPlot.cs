/*
 * Describes the series of a report chart. ReportPlotCollection.Add builds each ReportPlot from a
 * binding key, channel, expression key and time span. MOutput.ReportPlot later turns every item
 * into a chart series, first loading Values from history over Span when Values is still null.
 */
namespace Jalvarel.Expert.Kernel
{
    using JalvaRel.Data;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;

    public sealed class ReportPlot
    {
        public IEnumerable<ISignalValue> Values { get; set; }

        public double? StaticRange { get; set; }

        public TimeSpan? Span { get; set; }

        public string BindingKey { get; set; }

        public uint Channel { get; set; }

        /// <summary>
        /// Looked up in the subsystem's expressions to give the series title.
        /// </summary>
        public string ExpressinKey { get; set; }
        public int AxisKey { get; set; }

        private bool _stepChange;

        public bool StepChange
        {
            get
            {
                return _stepChange;
            }
            set
            {
                _stepChange = value;
            }
        }

        /// <summary>
        /// Red unless a color is given; plots sharing a color make the chart pick colors
        /// automatically.
        /// </summary>
        private Color _color = Color.Red;

        public Color Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }
    }

    public sealed class ReportPlotCollection
    {
        private List<ReportPlot> _items = new List<ReportPlot>();

        public List<ReportPlot> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
            }
        }

        /// <summary>
        /// Returns the new plot so callers can set Values directly. A null color keeps the default
        /// red, and staticRange and stepChange are later copied onto the chart series.
        /// </summary>
        public ReportPlot Add(string bindingKey, 
            uint channel, 
            string expressionKey, 
            TimeSpan? span, 
            int axisKey, 
            Color? color = default, 
            bool stepChange = false, 
            double? staticRange = default)
        {
            var plot = new ReportPlot
            {
                StaticRange = staticRange,
                StepChange = stepChange,
                AxisKey = axisKey,
                Span = span,
                Channel = channel,
                BindingKey = bindingKey,
                ExpressinKey = expressionKey,
            };
            if (color != null)
            {
                plot.Color = color.Value;
            }
            _items.Add(plot);
            return plot;
        }
    }
}
