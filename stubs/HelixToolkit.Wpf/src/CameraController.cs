// Stand-in for HelixToolkit.Wpf.CameraController: the camera of a HelixViewport3D; Zoom moves it (no mouse handling).
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class CameraController
    {
        private readonly HelixViewport3D viewport;

        public CameraController(HelixViewport3D viewport)
        {
            this.viewport = viewport;
        }

        /// <summary>
        /// Zooms by the relative delta: a positive delta widens the view (an orthographic camera's width, a perspective
        /// camera's distance to the point it looks at grow by 1 + delta), a negative one narrows it.
        /// </summary>
        public void Zoom(double delta)
        {
            var camera = this.viewport.Camera;
            if (camera is OrthographicCamera orthographic)
            {
                orthographic.Width *= 1 + delta;
            }
            else if (camera != null)
            {
                var target = camera.Position + camera.LookDirection;
                camera.LookDirection *= 1 + delta;
                camera.Position = target - camera.LookDirection;
            }
            else
            {
                return;
            }

            this.viewport.OnCameraChanged();
        }
    }
}
