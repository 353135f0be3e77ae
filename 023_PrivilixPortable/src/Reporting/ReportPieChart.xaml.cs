/*
 * Shows a pie chart in a report, and assigning Drawer renders the drawer's image and builds a
 * numbered legend in the stack panel. Items are listed from largest to smallest value, each with a
 * dot in its own color. A final row with the Misc resource text and a WhiteSmoke dot ends the
 * list.
 */
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools;
using netExtensionLib.Charting;
using netExtensionLib.net4.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Privilix.Portable.Reporting
{
    public partial class ReportPieChart : UserControl
    {
        PieChartDrawer _drawer;

        public ReportPieChart()
        {
            InitializeComponent();
        }

        public PieChartDrawer Drawer
        {
            get
            {
                return _drawer;
            }
            set
            {
                {
                    _drawer = value;
                    Draw();
                }
            }
        }

        void Draw()
        {
            try
            {
                // A null drawer leaves the control empty, and each non-null assignment appends a
                // new legend without clearing the old one.
                if (_drawer == null)
                {
                    return;
                }

                image.Source = _drawer.Draw(500).ToImageSource();

                int index = 0;

                // Numbering follows descending value, so the largest item is number 1.
                foreach (var d in _drawer.Items.OrderByDescending(d => d.Value))
                {
                    // Values are rounded to one decimal with Math.Round's default
                    // round-half-to-even rule, so 12.25 for the third item gives "3). " plus the
                    // title plus " (12.2 %).".
                    var text = string.Format("{0}). {1} ({2} %).", index + 1, d.Title, Math.Round(d.Value, 1));

                    AddOne(text, new SolidColorBrush(Color.FromArgb(d.Color.A, d.Color.R, d.Color.G, d.Color.B)));

                    index++;
                }

                // The Misc row comes after the items and is numbered one past their count, so with
                // three items it starts with "4). ".
                AddOne(string.Format("{0}). {1}", index + 1, Properties.Resources.Misc), Brushes.WhiteSmoke);
            }
            catch
            {
            }
        }

        public static double PointsToPixels(double points)
        {
            return points * (96.0 / 72.0);
        }

        /// <summary>
        /// Builds the same legend row as ReportChart, but the dot has no left margin.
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
                Margin = new Thickness(0, 5, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                Stroke = Brushes.Black,
                Fill = brush,
                StrokeThickness = 1,
                Width = 10,
                Height = 10
            };

            var textBlock = new TextBlock
            {
                Width = PrintLayout.A4_1.ColumnWidth - 330,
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
