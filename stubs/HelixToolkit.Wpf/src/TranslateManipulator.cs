// Stand-in for HelixToolkit.Wpf.TranslateManipulator: a manipulator that moves along Direction.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class TranslateManipulator : Manipulator
    {
        public Vector3D Direction { get; set; }
    }
}
