// Moved from TR60DesignerControl.xaml.cs, which stays out of the build; MainControl uses it.
namespace TR60
{
    internal class Point3DComparer : System.Collections.Generic.IEqualityComparer<System.Windows.Media.Media3D.Point3D>
    {
        /// <summary>
        /// Two points count as equal when they lie less than 1e-9 apart.
        /// </summary>
        bool System.Collections.Generic.IEqualityComparer<System.Windows.Media.Media3D.Point3D>.Equals(System.Windows.Media.Media3D.Point3D x, System.Windows.Media.Media3D.Point3D y) => (x - y).Length < 1.0E-09;
        /// <summary>
        /// All points share one bucket, as no finer hash stays consistent with the tolerance used
        /// by Equals.
        /// </summary>
        int System.Collections.Generic.IEqualityComparer<System.Windows.Media.Media3D.Point3D>.GetHashCode(System.Windows.Media.Media3D.Point3D obj) => 0;
    }
}
