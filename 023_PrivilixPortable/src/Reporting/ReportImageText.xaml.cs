/*
 * Shows one ReportImageTextItem as a report block, with its bitmap in the image element and its
 * text in the stack panel. Assigning Item runs Draw at once, which converts the bitmap and then
 * has AddOne add the caption and, if present, the description.
 */
using JalvaRel.Server.Diagnostic.Tools;
using netExtensionLib.net4.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FontStyle = System.Windows.FontStyle;

namespace Privilix.Portable.Reporting
{
    public partial class ReportImageText : UserControl
    {
        ReportImageTextItem _item;

        public ReportImageText()
        {
            InitializeComponent();
        }

        public ReportImageTextItem Item
        {
            get
            {
                return _item;
            }
            set
            {
                {
                    // The setter redraws on every assignment, and each draw appends blocks to the
                    // stack without clearing it.
                    _item = value;
                    Draw();
                }
            }
        }

        void Draw()
        {
            try
            {
                // A null item leaves the control empty.
                if (_item == null)
                {
                    return;
                }

                image.Source = _item.Image.ToImageSource();
                AddOne();
            }
            catch
            {
            }
        }

        public static double PointsToPixels(double points)
        {
            return points * (96.0 / 72.0);
        }

        void AddOne()
        {
            // The caption is as wide as the print column minus 330, and its 12-point font converts
            // to 16 units.
            var textBlock = new TextBlock
            {
                Width = PrintLayout.A4_1.ColumnWidth - 330,
                Margin = new Thickness(PointsToPixels(5), 0.0, 0.0, 0.0),
                FontSize = PointsToPixels(12),
                Text = _item.Text,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            };

            stack.Children.Add(textBlock);

            // The description is added only when it is non-empty, in gray italics under the
            // caption.
            if (string.IsNullOrEmpty(_item.Description) == false)
            {
                var descr = new TextBlock
                {
                    Width = PrintLayout.A4_1.ColumnWidth - 330,
                    Margin = new Thickness(PointsToPixels(5), 0.0, 0.0, 0.0),
                    FontSize = PointsToPixels(12),
                    Text = _item.Description,
                    Foreground = Brushes.Gray,
                    FontStyle = FontStyles.Italic,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    TextAlignment = TextAlignment.Left,
                    TextWrapping = TextWrapping.Wrap
                };

                stack.Children.Add(descr);
            }
        }
    }
}
