// Stand-in for HelixToolkit.Wpf.Visual3DHelper: the bounds of a visual and a walk over the models under it.
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Visual3DHelper
    {
        /// <summary>
        /// The bounds of the visual and all under it, through the given transform.
        /// </summary>
        public static Rect3D FindBounds(Visual3D visual, Transform3D transform)
        {
            return transform.TransformBounds(VisualTreeHelper.GetDescendantBounds(visual));
        }

        /// <summary>
        /// Calls the action for every model of type T in the visual and its children, with the transform from the model
        /// to the visual's parent.
        /// </summary>
        public static void Traverse<T>(Visual3D visual, Action<T, Transform3D> action) where T : Model3D
        {
            Traverse(visual, Transform3D.Identity, action);
        }

        private static void Traverse<T>(Visual3D visual, Transform3D parent, Action<T, Transform3D> action) where T : Model3D
        {
            var transform = Combine(visual.Transform, parent);
            if (visual is ModelVisual3D modelVisual && modelVisual.Content != null)
                Traverse(modelVisual.Content, transform, action);
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                if (VisualTreeHelper.GetChild(visual, i) is Visual3D child)
                    Traverse(child, transform, action);
            }
        }

        private static void Traverse<T>(Model3D model, Transform3D parent, Action<T, Transform3D> action) where T : Model3D
        {
            var transform = Combine(model.Transform, parent);
            if (model is T item)
                action(item, transform);
            if (model is Model3DGroup group)
            {
                foreach (var child in group.Children)
                    Traverse(child, transform, action);
            }
        }

        private static Transform3D Combine(Transform3D inner, Transform3D outer)
        {
            if (inner == null || inner == Transform3D.Identity)
                return outer;
            return new MatrixTransform3D(inner.Value * outer.Value);
        }
    }
}
