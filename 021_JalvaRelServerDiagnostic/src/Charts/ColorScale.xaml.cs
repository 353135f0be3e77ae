/*
 * Shows a colour bar built from a 64-entry palette, with Min/Max labels and a caption. The
 * constructor paints the colorGrig border with a ten-stop gradient taken from the palette. Text,
 * NumberColor and TextColor are dependency properties for binding. TextVisibility raises
 * PropertyChanged itself. Min and Max write straight into the tMin and tMax text blocks. TextLeft
 * swaps the grid columns of the caption and the bar.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using OxyPlot;

    /// <summary>
    /// Interaction logic for ColorScale.xaml.
    /// </summary>
    public partial class ColorScale : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty NumberColorProperty = DependencyProperty.Register("NumberColor", typeof(Brush), typeof(ColorScale), new PropertyMetadata(Brushes.Blue));
        public static readonly DependencyProperty TextColorProperty = DependencyProperty.Register("TextColor", typeof(Brush), typeof(ColorScale), new PropertyMetadata(Brushes.Gray));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ColorScale), new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Starts as default(Visibility), which is Visible.
        /// </summary>
        private Visibility _textVisibility;

        private bool _textLeft;
        /// <summary>
        /// The field initializer runs before the constructor body, so the palette already exists
        /// when SetupColorScale uses it.
        /// </summary>
        private readonly OxyPalette _palette = PRPDControl.GetPalette(64);

        public ColorScale()
        {
            InitializeComponent();

            SetupColorScale(colorGrig, _palette);
        }

        public Brush NumberColor
        {
            get { return (Brush)GetValue(NumberColorProperty); }
            set { SetValue(NumberColorProperty, value); }
        }

        public Brush TextColor
        {
            get { return (Brush)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        public Visibility TextVisibility
        {
            get => _textVisibility;
            // Raises PropertyChanged on every set, even when the value does not change.
            set
            {
                _textVisibility = value;
                OnPropertyChanged("TextVisibility");
            }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Min
        {
            get { return tMin.Text; }
            set { tMin.Text = value; }
        }

        public string Max
        {
            get { return tMax.Text; }
            set { tMax.Text = value; }
        }

        public bool TextLeft
        {
            get => _textLeft;
            set
            {
                // Because _textLeft starts false, setting false first returns here and keeps the
                // column layout from the XAML.
                if (_textLeft == value)
                {
                    return;
                }

                _textLeft = value;

                if (_textLeft)
                {
                    Grid.SetColumn(textBlock, 0);
                    Grid.SetColumn(grid, 1);
                }
                else
                {
                    Grid.SetColumn(textBlock, 1);
                    Grid.SetColumn(grid, 0);
                }
            }
        }

        /// <summary>
        /// Unlike a plain linear map, this version clamps the result to minScale..maxScale. A NaN
        /// or infinite result, for example when max equals min, falls back to minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + ((value - min) / (max - min) * (maxScale - minScale));

            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }

            if (result < minScale)
            {
                return minScale;
            }

            if (result > maxScale)
            {
                return maxScale;
            }

            return result;
        }

        /// <summary>
        /// Worked example with 64 colours: i = 0..9 maps to palette indices 0, 7, 14 … 63. Each
        /// stop sits at offset 1 − i/9, so palette colour 0 is at offset 1 and the last colour at
        /// offset 0. A one-colour palette gives index 0 for every stop.
        /// </summary>
        private static void SetupColorScale(Border grid, OxyPalette palette)
        {
            var g = new LinearGradientBrush();

            var index = 0;
            var distance = 0.0;

            for (var i = 0; i < 10; i++)
            {
                index = (int)Scale(i, 0, 9, 0, palette.Colors.Count - 1);

                var color = palette.Colors[index];

                distance = Scale(i, 0, 9, 0.0, 1.0);

                g.GradientStops.Add(new GradientStop(Color.FromArgb(color.A, color.R, color.G, color.B), 1 - distance));
            }

            grid.Background = g;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
