// Stand-in for HelixToolkit.Wpf.Manipulator: a 3-D handle at Position + Offset whose Value follows a drag. The plain
// stand-in has no handle geometry and no drag; it keeps the position and value the code sets or binds.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public abstract class Manipulator : UIElement3D
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(Manipulator), new PropertyMetadata(0.0));

        public double Value { get => (double)this.GetValue(ValueProperty); set => this.SetValue(ValueProperty, value); }

        public Point3D Position { get; set; }

        public Vector3D Offset { get; set; }
    }
}
