// Stand-in for HelixToolkit.Wpf.Viewport3DHelper.FindHits: the mesh hits under a 2-D point, nearest first.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Viewport3DHelper
    {
        public static IList<HitResult> FindHits(Viewport3D viewport, Point position)
        {
            var result = new List<HitResult>();
            VisualTreeHelper.HitTest(viewport, null, hit =>
            {
                if (hit is RayMeshGeometry3DHitTestResult mesh)
                    result.Add(new HitResult { Visual = mesh.VisualHit, Position = mesh.PointHit, Distance = mesh.DistanceToRayOrigin });
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));
            return result.OrderBy(h => h.Distance).ToList();
        }

        public class HitResult
        {
            public Visual3D Visual { get; set; }

            public Point3D Position { get; set; }

            public double Distance { get; set; }
        }
    }
}
