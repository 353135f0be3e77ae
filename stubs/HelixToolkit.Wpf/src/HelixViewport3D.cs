// Stand-in for HelixToolkit.Wpf.HelixViewport3D: a control that shows a Viewport3D; its XAML content goes to the viewport's children.
// No camera manipulation (a plain host stand-in).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : ContentControl
    {
        public HelixViewport3D()
        {
            this.Viewport = new Viewport3D();
            this.Content = this.Viewport;
        }

        public Viewport3D Viewport { get; }

        public Visual3DCollection Children => this.Viewport.Children;

        public Camera Camera
        {
            get => this.Viewport.Camera;
            set => this.Viewport.Camera = value;
        }
    }
}
