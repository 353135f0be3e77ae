// Stand-in for HelixToolkit.Wpf.HelixViewport3D: a control that shows a Viewport3D; its XAML content goes to the viewport's children.
// No mouse camera manipulation and no view cube (a plain host stand-in); a new camera or a zoom raises CameraChanged.
using System.Linq;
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
        public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent(nameof(CameraChanged),
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

        public HelixViewport3D()
        {
            this.Viewport = new Viewport3D();
            this.Content = this.Viewport;
            this.CameraController = new CameraController(this);
        }

        public event RoutedEventHandler CameraChanged
        {
            add => this.AddHandler(CameraChangedEvent, value);
            remove => this.RemoveHandler(CameraChangedEvent, value);
        }

        public Viewport3D Viewport { get; }

        public Visual3DCollection Children => this.Viewport.Children;

        public CameraController CameraController { get; }

        public bool ShowViewCube { get; set; } = true;

        public ProjectionCamera Camera
        {
            get => this.Viewport.Camera as ProjectionCamera;
            set
            {
                this.Viewport.Camera = value;
                this.OnCameraChanged();
            }
        }

        /// <summary>
        /// The nearest point of the model under the 2-D position, or null where nothing is hit.
        /// </summary>
        public Point3D? FindNearestPoint(Point position)
        {
            var hit = Viewport3DHelper.FindHits(this.Viewport, position).FirstOrDefault();
            return hit?.Position;
        }

        internal void OnCameraChanged()
        {
            this.RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));
        }
    }
}
