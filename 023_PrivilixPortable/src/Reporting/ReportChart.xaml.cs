/*
 * Builds a printable time chart with a legend column. Callers fill Series, optionally set
 * ImegeRenderHeight and Text, and then call Draw. Draw renders the model from GetModel into the
 * plot panel through WriteCanvas. It then adds one colored legend row per series and an optional
 * wrapped note to the stack panel. GetModel puts one time axis at the bottom and one left
 * amplitude axis for each distinct AxisKey, and draws each series as a stepped line or, when the
 * series has a fill color, as a stepped area.
 */
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools;
using netExtensionLib.Charting;
using netExtensionLib.net4.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SColor = System.Drawing.Color;
using WColor = System.Windows.Media.Color;
using WPFRect = System.Windows.Rect;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Privilix.Portable.Reporting
{
    public partial class ReportChart : UserControl
    {
        /// <summary>
        /// Series data is read by both GetModel and Draw, and callers add to it directly through
        /// the Series property.
        /// </summary>
        List<SChartSeries> _series = new List<SChartSeries>();
        int _imegeRenderHeight = 275;
        string _text;

        public ReportChart()
        {
            InitializeComponent();

            // The column is split two to one: for example, a column width of 600 gives the plot
            // 400 and the legend stack 200.
            root.Width = PrintLayout.A4_1.ColumnWidth;
            plot.Width = PrintLayout.A4_1.ColumnWidth / 3 * 2;
            stack.Width = PrintLayout.A4_1.ColumnWidth / 3;
        }

        public ICollection<SChartSeries> Series
        {
            get
            {
                return _series;
            }
        }

        public int ImegeRenderHeight
        {
            get
            {
                return _imegeRenderHeight;
            }
            set
            {
                _imegeRenderHeight = value;
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        PlotModel GetModel()
        {
            var model = new PlotModel
            {
                PlotAreaBackground = OxyColors.White,
                Background = OxyColors.White
            };

            var timeAxis = new CustomDateTimeAxis
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None,
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0.0,
                TextColor = OxyColors.Blue,
                Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Phase,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                TickStyle = TickStyle.Inside,
            };

            model.Axes.Add(timeAxis);

            // If no series has any point, the model keeps only the time axis, and no amplitude
            // axes or series are added.
            if (_series.SelectMany(s => s.Points).Any() == false)
            {
                return model;
            }

            int axisIndex = 0;

            // GroupBy keeps the order in which keys first appear, so the first AxisKey seen gets
            // axis 0 and the next gets axis 1; series that share a key use the same axis.
            foreach (var g in _series.GroupBy(s => s.AxisKey))
            {
                var amplitudeAxis = GetAxis(axisIndex);
                // The string index links series to this axis through YAxisKey, and GetAxis also
                // uses the index as PositionTier, so each further axis sits one tier farther out
                // on the left.
                amplitudeAxis.Key = axisIndex.ToString();

                model.Axes.Add(amplitudeAxis);

                foreach (var s in g)
                {
                    // Only STimePoint entries are plotted, sorted by X. A series with none is
                    // skipped, but its group's axis has already been added.
                    var points = s.Points.OfType<STimePoint>().OrderBy(p => p.X).ToArray();

                    if (points.Length == 0)
                    {
                        continue;
                    }

                    // A series with a fill color becomes an area. The fill alpha is fixed at 128
                    // whatever the color's own alpha, and the outline is half the series
                    // thickness.
                    if (s.Fill != null)
                    {
                        var areaSeries = new AreaSeries
                        {
                            Decimator = Decimator.Decimate,
                            Color = ToOxy(s.Color),
                            Fill = ToOxy(128, s.Fill.Value),
                            StrokeThickness = s.Thickness / 2,
                            YAxisKey = amplitudeAxis.Key,
                        };

                        // Starting from zero, each point steps vertically from the previous Y to
                        // its own Y. Points (t1, 3) and (t2, 5) give (t1, 0), (t1, 3), (t2, 3),
                        // (t2, 5), and the line after the loop closes the shape with (t2, 0).
                        double y0 = 0;

                        foreach (var p in points)
                        {
                            areaSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Time), y0));
                            areaSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Time), p.Y));

                            y0 = p.Y;
                        }

                        areaSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(points[points.Length - 1].Time), 0));

                        model.Series.Add(areaSeries);
                    }
                    else
                    {
                        var lineSeries = new LineSeries
                        {
                            Color = ToOxy(s.Color),
                            StrokeThickness = s.Thickness,
                            YAxisKey = amplitudeAxis.Key,
                        };

                        // NaN means no point has been seen yet, so the first point adds no step.
                        // Each later point first holds the previous Y at its own time, which gives
                        // the same stepped shape without the zero baseline.
                        double prev = double.NaN;

                        foreach (var p in points)
                        {
                            if (!double.IsNaN(prev))
                            {
                                lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Time), prev));
                            }

                            lineSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(p.Time), p.Y));

                            prev = p.Y;
                        }

                        model.Series.Add(lineSeries);
                    }
                }

                axisIndex++;
            }

            model.InvalidatePlot(true);

            return model;
        }

        static OxyColor ToOxy(SColor c)
        {
            return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        }

        static OxyColor ToOxy(byte alpha, SColor c)
        {
            return OxyColor.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>
        /// The axis title, like the time axis title, is drawn at font size 1 in a transparent
        /// color, so it does not show.
        /// </summary>
        LinearAxis GetAxis(int key)
        {
            var amplitudeAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 0xD3, 0xD3, 0xD3),
                PositionTier = key,
                TextColor = OxyColors.Red,
                Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Amplitude,
                TitleFontSize = 1,
                TitleColor = OxyColors.Transparent,
                TickStyle = TickStyle.Inside
            };

            return amplitudeAxis;
        }

        /// <summary>
        /// Each call appends new children to plot and stack without removing earlier ones.
        /// </summary>
        public void Draw()
        {
            try
            {
                plot.Children.Add(GetModel().WriteCanvas(PrintLayout.A4_1.ColumnWidth / 3 * 2, _imegeRenderHeight));

                // One legend row is added per series in list order, including series that had no
                // drawable points, and the dot keeps the series color including its alpha.
                foreach (var s in Series)
                {
                    AddOne(s.Title, new SolidColorBrush(WColor.FromArgb(s.Color.A, s.Color.R, s.Color.G, s.Color.B)));
                }

                if (!string.IsNullOrEmpty(_text))
                {
                    var textBlock = new TextBlock
                    {
                        Width = (PrintLayout.A4_1.ColumnWidth - (2 * PrintLayout.A4_1.ColumnWidth / 3)) - 50,
                        Margin = new Thickness(PointsToPixels(5), 20, 0.0, 0.0),
                        FontSize = PointsToPixels(12),
                        Text = _text,
                        VerticalAlignment = VerticalAlignment.Top,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        TextAlignment = TextAlignment.Left,
                        TextWrapping = TextWrapping.Wrap
                    };

                    stack.Children.Add(textBlock);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts typographic points (1/72 inch) to WPF device-independent units (1/96 inch), so
        /// 12 points gives 16 and 5 points about 6.67.
        /// </summary>
        public static double PointsToPixels(double points)
        {
            return points * (96.0 / 72.0);
        }

        /// <summary>
        /// Adds a legend row: a 10-unit black-edged dot in the given brush, followed by the wrapped
        /// label.
        /// </summary>
        void AddOne(string text, System.Windows.Media.Brush brush)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(3)
            };

            var ellipse = new System.Windows.Shapes.Ellipse
            {
                Margin = new Thickness(5, 5, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stroke = Brushes.Black,
                Fill = brush,
                StrokeThickness = 1,
                Width = 10,
                Height = 10
            };

            var textBlock = new TextBlock
            {
                Width = (PrintLayout.A4_1.ColumnWidth - (2 * PrintLayout.A4_1.ColumnWidth / 3)) - 50,
                Margin = new Thickness(PointsToPixels(5), 0.0, 0.0, 0.0),
                FontSize = PointsToPixels(12),
                Text = text,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            };

            panel.Children.Add(ellipse);
            panel.Children.Add(textBlock);

            stack.Children.Add(panel);
        }
    }
}
