// Stand-in for HelixToolkit.Wpf.MeshElement3D: a visual whose mesh is rebuilt from its properties (Tessellate).
// Fill sets a diffuse material of that brush on both sides.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public abstract class MeshElement3D : ModelVisual3D
    {
        private readonly GeometryModel3D model = new GeometryModel3D();
        private Material material;
        private Material backMaterial;
        private Brush fill;

        protected MeshElement3D()
        {
            this.Content = this.model;
        }

        public Material Material { get => this.material; set { this.material = value; this.model.Material = value; } }

        public Material BackMaterial { get => this.backMaterial; set { this.backMaterial = value; this.model.BackMaterial = value; } }

        public Brush Fill
        {
            get => this.fill;
            set
            {
                this.fill = value;
                this.Material = this.BackMaterial = value == null ? null : new DiffuseMaterial(value);
            }
        }

        protected void UpdateModel()
        {
            this.model.Geometry = this.Tessellate();
        }

        protected abstract MeshGeometry3D Tessellate();
    }
}
