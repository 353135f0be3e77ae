using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Interaction logic for Led.xaml
    /// </summary>
    public partial class Led : Canvas
    {
        public Led()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fill color of the light, gray by default. The ellipse follows the control's actual size,
        /// so resizing the Led resizes the light.
        /// </summary>
        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        //Using a DependencyProperty as the backing store for Color.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(Led), new FrameworkPropertyMetadata(Colors.Gray));
    }
}
