/*
 * Renders a set of 3D sensor points inside a box-shaped space with HelixToolkit. The points are
 * drawn as a color-graded voxel density cloud, as a convex-hull blob, or, for a motor pack, as a
 * hull inside three coaxial pipe sections whose color reflects where the point mean lies relative
 * to the pipes. Draw is the entry point: Init fixes the coordinate ranges and palette, CreateModel
 * builds the data model asynchronously, and BuildSensors draws sensor spheres, the box outline and
 * grid labels. All positions are divided by the single largest box extent, Max, so every axis
 * shares one scale and the scene fits in the 0..1 cube. The range properties and the palette are
 * instance state that Init must set before the other methods read them.
 */
using JalvaRel.Data;
using static JalvaRel.Data.Processing.PDSensorPack;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Colors;
using HelixToolkit.Wpf;
using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public partial class Cube3D : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the visual tree from the markup, including the plotVisual,
        /// modelVisual and sensorVisual containers this class fills.
        /// </summary>
        public Cube3D()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Voxel grid resolution along X used by GetMatrix; with the three defaults the grid has 32
        /// × 32 × 32 = 32768 cells, and each occupied cell becomes one box.
        /// </summary>
        public int DefaultMx { get; set; } = 32;

        public int DefaultMy { get; set; } = 32;

        public int DefaultMz { get; set; } = 32;

        /// <summary>
        /// Chooses the render mode in CreateModel: disabled settings give the voxel view, enabled
        /// with a non-motor pack gives the blob, enabled with a motor pack gives pipes and the
        /// alarm hull. Draw reads IsEnabled without a null check, so this must stay non-null there.
        /// </summary>
        public ObjectModelSettings ModelSettings { get; set; } = new ObjectModelSettings();

        #region Координаты
        /// <summary>
        /// Data-space ranges of the box, set by Init from the location's extents with every minimum
        /// at zero; Max is the largest of the three extents and is the common divisor that maps
        /// data coordinates into the 0..1 scene cube.
        /// </summary>
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double Max { get; set; }
        #endregion

        /// <summary>
        /// Linear map of value from [min, max] onto [minScale, maxScale] with no guarding; equal
        /// min and max divide by zero and give NaN or an infinity.
        /// </summary>
        public static double ScaleUnchecked(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + (value - min) / (max - min) * (maxScale - minScale);
        }

        /// <summary>
        /// Same linear map as ScaleUnchecked, but the result is clamped to [minScale, maxScale],
        /// and NaN or an infinity (for example when min equals max) collapses to minScale. Example:
        /// Scale(5, 0, 10, 0, 31) gives 15.5, while Scale(12, 0, 10, 0, 31) gives 37.2 and is
        /// clamped to 31.
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double result = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(result) || double.IsInfinity(result)) return minScale;
            if (result < minScale) return minScale;
            if (result > maxScale) return maxScale;
            return result;
        }

        /// <summary>
        /// Builds a 3D histogram: each point is binned into a DefaultMx × DefaultMy × DefaultMz
        /// grid over the current Min/Max ranges, and the largest cell count and its indices come
        /// back through max and mmx, mmy, mmz. Because Scale clamps, points outside the box land in
        /// the edge cells instead of indexing out of range. Example: with MinX 0, MaxX 10 and 32
        /// cells, X = 7.3 maps to 7.3 / 10 × 31 = 22.63 and truncates to index 22.
        /// </summary>
        private int[,,] GetMatrix(IEnumerable<SensorPoint> input, out int mx, out int my, out int mz, out int max, out int mmx, out int mmy, out int mmz)
        {
            mmx = 0;
            mmy = 0;
            mmz = 0;
            max = 0;
            mx = DefaultMx;
            my = DefaultMy;
            mz = DefaultMz;
            int[,,] result = new int[mx, my, mz];

            foreach (SensorPoint d in input)
            {
                int x = (int)Scale(d.X, MinX, MaxX, 0, mx - 1);
                int y = (int)Scale(d.Y, MinY, MaxY, 0, my - 1);
                int z = (int)Scale(d.Z, MinZ, MaxZ, 0, mz - 1);
                result[x, y, z]++;
                // Only a strictly larger count replaces the recorded maximum, so on ties the first
                // cell to reach that count is kept.
                if (result[x, y, z] > max)
                {
                    max = result[x, y, z];
                    mmx = x;
                    mmy = y;
                    mmz = z;
                }
            }

            return result;
        }

        /// <summary>
        /// Straight-line Euclidean distance in whatever units the coordinates use; CreateModel
        /// calls it with raw data coordinates, not scene-normalized ones.
        /// </summary>
        public double DistanceTo(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            return Math.Sqrt(
                Math.Pow(x0 - x1, 2) +
                Math.Pow(y0 - y1, 2) +
                Math.Pow(z0 - z1, 2));
        }

        /// <summary>
        /// Turns up to 256 colors into a frozen one-pixel-high Indexed8 strip whose pixel i shows
        /// colors[i]. The caller's list is padded in place with white so the palette has 256
        /// entries, matching the 8-bit index range; after the call the list holds 256 colors while
        /// the image width stays at the original count.
        /// </summary>
        public static BitmapSource GetColorsBitmap(IList<System.Windows.Media.Color> colors)
        {
            if (colors == null)
                throw new ArgumentNullException("colors");

            if (colors.Count > 256)
                throw new ArgumentOutOfRangeException("colors",
                  "More than 256 colors");
            int n = colors.Count;
            for (int i = colors.Count; i < 256; i++)
            {
                colors.Add(Colors.White);
            }
            BitmapPalette BmpPal = new BitmapPalette(colors);


            // Each pixel byte holds its own index, so the strip shows the palette colors in order;
            // with height 1 and one byte per pixel the stride equals the width n.
            byte[] bPix = new byte[n];
            for (int i = 0; i < n; i++)
            {
                bPix[i] = (byte)i;
            }

            BitmapSource src = BitmapSource.Create(
              n,           // Width
              1,           // Height
              96,          // DpiX
              96,          // DpiY
              PixelFormats.Indexed8,
              BmpPal,
              bPix,          // The array of pixels to write from
              n);            // Stride 

            // Freezing makes the bitmap immutable so it can be shared across threads.
            src.Freeze();
            return src;
        }

        /// <summary>
        /// Type-wide 256-color table from ColorTools, built once for the class.
        /// </summary>
        private static Color[] Palette = ColorTools.PrpdWPF(256);

        /// <summary>
        /// Builds the data model for the current ranges and returns it as one visual, while a text
        /// label and crosshair for the point mean go straight into plotVisual. Any exception
        /// inside, including LINQ's Average or Min on an empty set of checked sensors, makes the
        /// method return null, which Draw treats as nothing to draw. The input is enumerated many
        /// times, on the calling thread and inside Task.Run, so it should be a materialized
        /// collection.
        /// </summary>
        public async Task<ModelVisual3D> CreateModel(IEnumerable<SensorPoint> input)
        {
            try
            {
                // This local shadows the modelVisual field; contours from AddContours go to the
                // field, while everything built here goes into the returned object.
                ModelVisual3D modelVisual = new ModelVisual3D { };

                GeometryModel3D geometryModel = null;
                Model3DGroup model3DGroup = new Model3DGroup();

                Dictionary<int, MeshBuilder> meshBuilders = new Dictionary<int, MeshBuilder>();
                Dictionary<int, MaterialGroup> materials = new Dictionary<int, MaterialGroup>();

                MeshBuilder mb;

                int n = 0;
                Color c;
                double la = 1;
                double lb = 1;
                double lc = 1;
                // Both flags need enabled settings and at least one point, and Pack.IsMotor picks
                // between them, so at most one is true; when neither is, the voxel density view is
                // built.
                bool renderAlarm = ModelSettings != null && ModelSettings.IsEnabled && input.Any() && ModelSettings.Pack.IsMotor == true;
                bool renderDefect = ModelSettings != null && ModelSettings.IsEnabled && input.Any() && ModelSettings.Pack.IsMotor == false;

                if (!renderAlarm)
                {
                    if (renderDefect)
                    {
                        // Non-motor pack: the convex hull of the points in half-transparent red
                        // replaces the voxel view.
                        model3DGroup = await GetBlob(input, MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Red, 0.5));
                    }
                    else
                    {
                        // Voxel view: count the points per cell, then draw one box per occupied
                        // cell, colored by its count.
                        int[,,] matrix = GetMatrix(input ,out int mx, out int my, out int mz, out int max, out int mmx, out int mmy, out int mmz);

                        // Box edge length per axis is one grid cell of the unit cube, 1/32 with
                        // the defaults.
                        la = 1 / (double)mx;
                        lb = 1 / (double)my;
                        lc = 1 / (double)mz;
                        for (int x = 0; x < mx; x++)
                        {
                            for (int y = 0; y < my; y++)
                            {
                                for (int z = 0; z < mz; z++)
                                {
                                    if (matrix[x, y, z] == 0)
                                        continue;
                                    // Maps the cell count to a palette index relative to the
                                    // densest cell. Example: with max 8 and the 24-color palette,
                                    // a count of 4 gives Scale(4, 0, 8, 0, 23) = 11.5, truncated
                                    // to index 11, and a count of 8 gives 23.
                                    n = (int)Scale(matrix[x, y, z], 0, max, 0, _palette.Length - 1);
                                    c = _palette[n];

                                    // All boxes with the same palette index share one MeshBuilder
                                    // and one material, so the grid becomes at most one
                                    // GeometryModel3D per color instead of one per cell.
                                    if (!meshBuilders.TryGetValue(n, out mb))
                                    {
                                        mb = new MeshBuilder
                                        {
                                            CreateNormals = false,
                                            CreateTextureCoordinates = false,
                                        };
                                        meshBuilders.Add(n, mb);
                                        MaterialGroup group = null;
                                        if (!materials.TryGetValue(n, out group))
                                        {
                                            SolidColorBrush brush = new SolidColorBrush(c);

                                            // The palette color serves as diffuse and specular
                                            // brush, and the opacity rises linearly from 0.3 at
                                            // index 0 to 1 at the top index, about 0.63 for index
                                            // 11, so denser cells look more solid.
                                            group = MaterialHelper.CreateMaterial(brush, null, brush, Scale(n, 0, _palette.Length - 1, 0.3, 1), 80) as MaterialGroup;
                                            materials.Add(n, group);
                                        }
                                    }
                                    // Turns the cell index back into data units (0..MaxX), then
                                    // divides by Max into the shared 0..1 scene cube. Example:
                                    // MaxX 10, Max 20 and index 31 give 10, then 0.5.
                                    double scaledX = Scale(x, 0, mx - 1, 0, MaxX);
                                    double scaledY = Scale(y, 0, my - 1, 0, MaxY);
                                    double scaledZ = Scale(z, 0, mz - 1, 0, MaxZ);

                                    scaledX = Scale(scaledX, 0, Max, 0, 1);
                                    scaledY = Scale(scaledY, 0, Max, 0, 1);
                                    scaledZ = Scale(scaledZ, 0, Max, 0, 1);

                                    mb.AddBox(new Point3D(scaledX, scaledY, scaledZ), la, lb, lc);
                                }
                            }
                        }
                        // Models are added in ascending palette index, so the sparse low-index
                        // colors come first and the densest colors last.
                        foreach (var pair in meshBuilders.OrderBy(b => b.Key))
                        {
                            geometryModel = new GeometryModel3D
                            {
                                Geometry = pair.Value.ToMesh(false),
                                Material = materials[pair.Key]
                            };

                            model3DGroup.Children.Add(geometryModel);
                        }
                    }
                }

                // px, py and pz keep the point mean in raw data units for the alarm distance test;
                // they stay 0 when there are no points.
                double px = 0;
                double py = 0;
                double pz = 0;

                if (input.Any()==true)
                {
                    LinesVisual3D lines = new LinesVisual3D()
                    {
                        Color = System.Windows.Media.Colors.Red,
                        Thickness = 1,
                    };

                    double x, y, z;

                    // The mean position is the crosshair center and, for motor packs, the point
                    // compared with the pipe radii.
                    x = input.Average(i => i.X);
                    y = input.Average(i => i.Y);
                    z = input.Average(i => i.Z);

                    px = x;
                    py = y;
                    pz = z;

                    string text = $"X={Math.Round(x, 2)}; Y={Math.Round(y, 2)}; Z={Math.Round(z, 2)}";

                    x = Scale(x, 0, Max, 0, 1);
                    y = Scale(y, 0, Max, 0, 1);
                    z = Scale(z, 0, Max, 0, 1);

                    // The coordinates label sits on the Y axis (x = z = 0) at the mean's scaled
                    // height, not at the mean itself.
                    BillboardTextVisual3D text1 = new BillboardTextVisual3D
                    {
                        Foreground = System.Windows.Media.Brushes.Red,
                        Position = new Point3D(0, y, 0),
                        Text = text
                    };

                    plotVisual.Children.Add(text1);

                    // LinesVisual3D draws each consecutive pair of points as a separate segment:
                    // one segment runs parallel to X across the box at the mean's Y and Z, the
                    // other parallel to Z at the mean's X and Y.
                    lines.Points.Add(new Point3D(0, y, z));
                    lines.Points.Add(new Point3D(Scale(MaxX, 0, Max, 0, 1), y, z));

                    lines.Points.Add(new Point3D(x, y, 0));
                    lines.Points.Add(new Point3D(x, y, Scale(MaxZ, 0, Max, 0, 1)));

                    plotVisual.Children.Add(lines);
                }

                // Motor pack: the pipes are centered on the mean position of the checked sensors
                // in data units, and with no checked sensor Average throws and the method returns
                // null. For other cases the blob or voxel group becomes the content.
                if (ModelSettings != null && ModelSettings.IsEnabled && ModelSettings.Pack.IsMotor)
                {
                    double xx, yy, zz;

                    xx = ModelSettings.Pack.Sensors.Where(s => s.IsChecked == true).Average(s => s.X);
                    yy = ModelSettings.Pack.Sensors.Where(s => s.IsChecked == true).Average(s => s.Y);
                    zz = ModelSettings.Pack.Sensors.Where(s => s.IsChecked == true).Average(s => s.Z);

                    Point3D center = new Point3D(xx, yy, zz);

                    // Three coaxial rings along Z: UpperPart spans from the mid diameter (DI + DO)
                    // / 2 out to DO, LowerPart from DI to the mid diameter, and MiddlePart is a
                    // slightly longer band sized from UpperPart's diameter, so UpperPart must be
                    // built first.
                    PipeVisual3D pipeOutter = UpperPart(center);
                    PipeVisual3D pipeOutterInside = LowerPart(center);
                    PipeVisual3D pipeInned = MiddlePart(pipeOutter, center);


                    
                    if (renderAlarm)
                    {
                        // dD is the 3D distance from the point mean to the sensor center; r and r2
                        // are half of DI and DO, the radii the cases below compare against.
                        double dD = DistanceTo(px, py, pz, xx, yy, zz);
                        double r = ModelSettings.Pack.DI / 2;
                        double r2 = ModelSettings.Pack.DO / 2;

                        double rFrom = 0;
                        double rTo = double.MaxValue;

                        // Z range of the checked sensors, used to tell whether the mean lies
                        // beyond either end of the pipe by more than DeltaZ.
                        double minZ = ModelSettings.Pack.Sensors.Where(s => s.IsChecked).Min(s => s.Z);
                        double maxZ = ModelSettings.Pack.Sensors.Where(s => s.IsChecked).Max(s => s.Z);

                        Material defectMaterial;
                        // Cases are tested in order and the first match wins: beyond either Z end
                        // by more than DeltaZ gives green; between the inner and outer radius, or
                        // between half the inner radius and the inner radius, gives pulsing red;
                        // anything else, including dD exactly on a boundary, gives green. Example:
                        // DI 0.4 and DO 0.8 give r 0.2 and r2 0.4, so dD 0.3 and 0.15 are red and
                        // dD 0.05 is green.
                        if (pz < minZ && Math.Abs(pz - minZ) > ModelSettings.Pack.DeltaZ )
                        {
                            rFrom = 0;
                            rTo = double.MaxValue;

                            defectMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Green, 0.75);
                        }
                        else if (pz > maxZ && Math.Abs(pz - maxZ) > ModelSettings.Pack.DeltaZ)
                        {
                            rFrom = 0;
                            rTo = double.MaxValue;

                            defectMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Green, 0.75);
                        }
                        else if (dD > r && dD < r2)
                        {
                            rFrom = ModelSettings.Pack.DI;
                            rFrom += ModelSettings.Pack.DI * 0.05;
                            rFrom /= 2;
                            rTo = ModelSettings.Pack.DO * 0.95 / 2;


                            // The brush pulses between opaque and quarter-alpha red; the last
                            // argument false leaves the material unfrozen so the animated brush
                            // can keep changing it.
                            defectMaterial = MaterialHelper.CreateMaterial(GetBrush(
                             System.Windows.Media.Colors.Red,
                             System.Windows.Media.Color.FromArgb(64, 255, 0, 0), true, RepeatBehavior.Forever, 1000), 100, 255, false);
                        }
                        else if (dD < r && dD > r / 2)
                        {
                            rFrom = r - (r * 0.05);
                            rTo = r + (r * 0.05);
                            defectMaterial = MaterialHelper.CreateMaterial(GetBrush(
                             System.Windows.Media.Colors.Red,
                             System.Windows.Media.Color.FromArgb(64, 255, 0, 0), true, RepeatBehavior.Forever, 1000), 100, 255, false);
                        }
                        else
                        {
                            rFrom = 0;
                            rTo = double.MaxValue;

                            defectMaterial = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Green, 0.75);
                        }

                        // rFrom and rTo end at the full range whatever case matched, so the filter
                        // below keeps every point at a distance greater than zero from the center;
                        // the cases above only choose the material.
                        rFrom = 0;
                        rTo = double.MaxValue;

                        var defectBuilder = new MeshBuilder();

                        List<Point3D> verts = new List<Point3D>();
                        // The distance filter and scaling run on a thread-pool thread, and verts
                        // is read only after the await completes.
                        await Task.Run(() =>
                        {
                            foreach (SensorPoint i in input)
                            {
                                double x = i.X;
                                double y = i.Y;
                                double z = i.Z;

                                double distance = DistanceTo(x, y, z, xx, yy, zz);

                                if (distance > rFrom && distance < rTo)
                                {
                                    // Kept points are normalized by Max into the scene cube before
                                    // hulling, so hull vertices need no further scaling.
                                    x = Scale(x, 0, Max, 0, 1);
                                    y = Scale(y, 0, Max, 0, 1);
                                    z = Scale(z, 0, Max, 0, 1);
                                    verts.Add(new Point3D(x, y, z));
                                }
                            }
                        });

                        // The empty MeshBuilder only supplies a blank MeshGeometry3D; its
                        // positions and indices are replaced from the hull below.
                        MeshGeometry3D mesh = defectBuilder.ToMesh(false);
                        // Duplicate points are removed with Point3DComparer before hulling, and
                        // the hull is computed on a thread-pool thread with a 1e-10 tolerance.
                        var vertices = verts.Distinct<Point3D>(new Point3DComparer()).Select(p => new Vertex(p)).ToList();

                        var gb = await Task.Run(() => MIConvexHull.ConvexHull.Create(vertices, 0.0000000001));

                        // Positions come from the hull's own point list, and each face vertex is
                        // looked up in that same list with IndexOf, so the triangle indices follow
                        // the position order; each lookup is linear in the hull size.
                        var vert2 = gb.Result.Points.ToList();
                        var faces = gb.Result.Faces.ToList();


                        verts.Clear();
                        verts.AddRange(vert2.Select(p => new Point3D(p.Position[0], p.Position[1], p.Position[2])));

                        mesh.Positions = new Point3DCollection(verts);

                        var toptions = new Int32Collection();

                        foreach (var face in faces)
                        {
                            foreach (var v in face.Vertices)
                            {
                                toptions.Add(vert2.IndexOf(v));
                            }
                        }
                        mesh.TriangleIndices = toptions;



                        // The hull alone becomes the visual's content; the pipes are added as
                        // child visuals at 0.4 opacity so the hull stays visible through them.
                        var model = new GeometryModel3D
                        {
                            Geometry = mesh,
                            Material = defectMaterial
                        };

                        Model3DGroup model3DGroup2 = new Model3DGroup();
                        model3DGroup2.Children.Add(model);

                        modelVisual.Content = model3DGroup2;

                        pipeOutterInside.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gray, 0.4);
                        pipeOutter.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gray, 0.4);
                        pipeInned.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gold, 0.4);

                        modelVisual.Children.Add(pipeOutterInside);
                        modelVisual.Children.Add(pipeOutter);
                        modelVisual.Children.Add(pipeInned);
                    }

                    else
                    {
                        // Motor pack without points: there is no hull, the pipes are drawn more
                        // solid at 0.8, and the voxel group built earlier is not attached.
                        pipeOutterInside.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gray, 0.8);
                        pipeOutter.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gray, 0.8);
                        pipeInned.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Gold, 0.8);

                        modelVisual.Children.Add(pipeOutterInside);
                        modelVisual.Children.Add(pipeOutter);
                        modelVisual.Children.Add(pipeInned);
                    }
                }
                else
                   modelVisual.Content = model3DGroup;


                // Axis arrows start at the box center. The Z arrow aims at 1.75 × MaxZ, but Scale
                // clamps to 1, so when MaxZ is the largest extent it ends at the top face; for
                // example, MaxZ = Max = 2 maps 3.5 to 1. The X and Y arrows extend by 20% of their
                // extents, and each label sits 0.05 beyond its arrow tip.
                if (ModelSettings != null && ModelSettings.IsEnabled )
                {
                    ArrowVisual3D zArrow = new ArrowVisual3D
                    {
                        Diameter = 0.01,
                        HeadLength = 3,
                        Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Blue),
                        Point1 = new Point3D(Scale(MaxX / 2, 0, Max, 0, 1), Scale(MaxY / 2, 0, Max, 0, 1), Scale(MaxZ / 2, 0, Max, 0, 1)),
                        Point2 = new Point3D(Scale(MaxX / 2, 0, Max, 0, 1), Scale(MaxY / 2, 0, Max, 0, 1), Scale(MaxZ * 1.75, 0, Max, 0, 1))
                    };
                    modelVisual.Children.Add(zArrow);
                    modelVisual.Children.Add(new BillboardTextVisual3D { Position = new Point3D(zArrow.Point2.X, zArrow.Point2.Y, zArrow.Point2.Z + 0.05), Text = "Z" });

                    ArrowVisual3D xArrow = new ArrowVisual3D
                    {
                        Diameter = zArrow.Diameter,
                        HeadLength = zArrow.HeadLength,
                        Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Red),
                        Point1 = new Point3D(Scale(MaxX / 2, 0, Max, 0, 1), Scale(MaxY / 2, 0, Max, 0, 1), Scale(MaxZ / 2, 0, Max, 0, 1)),
                        Point2 = new Point3D(Scale(MaxX / 2 + MaxX * 0.2, 0, Max, 0, 1), Scale(MaxY / 2, 0, Max, 0, 1), Scale(MaxZ / 2, 0, Max, 0, 1))
                    };
                    modelVisual.Children.Add(xArrow);
                    modelVisual.Children.Add(new BillboardTextVisual3D { Position = new Point3D(xArrow.Point2.X + 0.05, xArrow.Point2.Y, xArrow.Point2.Z), Text = "X" });


                    ArrowVisual3D yArrow = new ArrowVisual3D
                    {
                        Diameter = zArrow.Diameter,
                        HeadLength = zArrow.HeadLength,
                        Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Green),
                        Point1 = new Point3D(Scale(MaxX / 2, 0, Max, 0, 1), Scale(MaxY / 2, 0, Max, 0, 1), Scale(MaxZ / 2, 0, Max, 0, 1)),
                        Point2 = new Point3D(Scale(MaxX / 2, 0, Max, 0, 1), Scale(MaxY / 2 + MaxY * 0.2, 0, Max, 0, 1), Scale(MaxZ / 2, 0, Max, 0, 1))
                    };
                    modelVisual.Children.Add(yArrow);
                    modelVisual.Children.Add(new BillboardTextVisual3D { Position = new Point3D(yArrow.Point2.X, yArrow.Point2.Y + 0.05, yArrow.Point2.Z), Text = "Y" });
                }

                return modelVisual;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the convex hull of all points, normalized by Max, as a single model with the
        /// given material, following the same hull steps as the motor alarm path but with no
        /// distance filter. Any exception from the hull step propagates to CreateModel, whose catch
        /// returns null.
        /// </summary>
        private async Task<Model3DGroup> GetBlob(IEnumerable<SensorPoint> input, Material material)
        {
            var defectBuilder = new MeshBuilder();

            List<Point3D> verts = new List<Point3D>();
            await Task.Run(() =>
            {
                foreach (SensorPoint i in input)
                {
                    double x = i.X;
                    double y = i.Y;
                    double z = i.Z;

                    x = Scale(x, 0, Max, 0, 1);
                    y = Scale(y, 0, Max, 0, 1);
                    z = Scale(z, 0, Max, 0, 1);
                    verts.Add(new Point3D(x, y, z));
                }
            });


            MeshGeometry3D mesh = defectBuilder.ToMesh(false);
            var vertices = verts.Distinct<Point3D>(new Point3DComparer()).Select(p => new Vertex(p)).ToList();
            ConvexHullCreationResult<Vertex, DefaultConvexFace<Vertex>> gb = await Task.Run(() => ConvexHull.Create(vertices, 0.0000000001));
            var vert2 = gb.Result.Points.ToList();
            var faces = gb.Result.Faces.ToList();
            verts.Clear();
            verts.AddRange(vert2.Select(p => new Point3D(p.Position[0], p.Position[1], p.Position[2])));
            mesh.Positions = new Point3DCollection(verts);
            var toptions = new Int32Collection();
            // Triangle indices come from looking up each face vertex in the hull point list that
            // also supplies the positions, so both stay in the same order.
            foreach (var face in faces)
            {
                foreach (var v in face.Vertices)
                {
                    toptions.Add(vert2.IndexOf(v));
                }
            }
            mesh.TriangleIndices = toptions;
            var model = new GeometryModel3D
            {
                Geometry = mesh,
                Material = material
            };
            return new Model3DGroup
            {
                Children =
                {
                    model
                }
            };
        }

        /// <summary>
        /// Gold band between the gray rings: its outer diameter is 95% of the upper ring's, its
        /// inner diameter is the scaled DI enlarged by 5% (0.2 becomes 0.21), and it runs 0.04
        /// scene units longer than the rings at each end so it shows past them.
        /// </summary>
        private PipeVisual3D MiddlePart(PipeVisual3D pipeOutter, Point3D center)
        {
            PipeVisual3D pipeInned = new PipeVisual3D()
            {
                Diameter = pipeOutter.Diameter * 0.95,
                InnerDiameter = Scale(ModelSettings.Pack.DI, 0, Max, 0, 1)
            };

            pipeInned.InnerDiameter += pipeInned.InnerDiameter * 0.05;

            double x = Scale(center.X, 0, Max, 0, 1);

            double y = Scale(center.Y, 0, Max, 0, 1);

            double z = Scale(center.Z, 0, Max, 0, 1);

            // SW is halved so the band spans SW along Z centered on the sensor center, before the
            // extra 0.04 at each end.
            double deltaZ = Scale(ModelSettings.Pack.SW, 0, Max, 0, 1) / 2;

            pipeInned.Point1 = new Point3D(x, y, z - deltaZ - 0.04);
            pipeInned.Point2 = new Point3D(x, y, z + deltaZ + 0.04);
            return pipeInned;
        }

        /// <summary>
        /// Gray inner ring from diameter DI out to the mid diameter (DI + DO) / 2, spanning SW
        /// along Z around the center. Example: DI 0.4, DO 0.8 and Max 2 give an inner diameter of
        /// 0.2 and an outer diameter of 0.3 in scene units.
        /// </summary>
        private PipeVisual3D LowerPart(Point3D center)
        {
            PipeVisual3D lp = new PipeVisual3D()
            {
                Diameter = Scale((ModelSettings.Pack.DI + ModelSettings.Pack.DO) / 2, 0, Max, 0, 1),
                InnerDiameter = Scale(ModelSettings.Pack.DI, 0, Max, 0, 1),
            };

            double x = Scale(center.X, 0, Max, 0, 1);

            double y = Scale(center.Y, 0, Max, 0, 1);

            double z = Scale(center.Z, 0, Max, 0, 1);

            double deltaZ = Scale(ModelSettings.Pack.SW, 0, Max, 0, 1) / 2;

            lp.Point1 = new Point3D(x, y, z - deltaZ);
            lp.Point2 = new Point3D(x, y, z + deltaZ);
            return lp;
        }

        /// <summary>
        /// Gray outer ring from the mid diameter out to DO; with the same numbers it runs from 0.3
        /// to 0.4, so it meets LowerPart at the mid diameter with no gap.
        /// </summary>
        private PipeVisual3D UpperPart(Point3D center)
        {
            PipeVisual3D up = new PipeVisual3D()
            {
                Diameter = Scale(ModelSettings.Pack.DO, 0, Max, 0, 1),
                InnerDiameter = Scale((ModelSettings.Pack.DI + ModelSettings.Pack.DO) / 2, 0, Max, 0, 1)
            };

            double x = Scale(center.X, 0, Max, 0, 1);

            double y = Scale(center.Y, 0, Max, 0, 1);

            double z = Scale(center.Z, 0, Max, 0, 1);

            double deltaZ = Scale(ModelSettings.Pack.SW, 0, Max, 0, 1) / 2;

            up.Point1 = new Point3D(x, y, z - deltaZ);
            up.Point2 = new Point3D(x, y, z + deltaZ);
            return up;
        }

        /// <summary>
        /// Returns a solid brush of color, optionally animating its Color to the target and back
        /// with the given repeat behavior. With msspan 1000 and SpeedRatio 3 each one-way sweep
        /// takes about 333 ms, and AccelerationRatio 1 makes the forward sweep start slow and speed
        /// up. The brush carries a running animation, so it is not frozen.
        /// </summary>
        private static Brush GetBrush(System.Windows.Media.Color color, System.Windows.Media.Color to, bool animate, RepeatBehavior span, int msspan)
        {
            SolidColorBrush colorBrush = new SolidColorBrush(color);

            if (animate)
            {
                ColorAnimation ca = new ColorAnimation(color, to, new Duration(new TimeSpan(0, 0, 0, 0, msspan)))
                {
                    DecelerationRatio = 0,
                    AccelerationRatio = 1.0,
                    AutoReverse = true,
                    RepeatBehavior = span,
                    SpeedRatio = 3,
                };
                colorBrush.BeginAnimation(SolidColorBrush.ColorProperty, ca);
            }
            return colorBrush;
        }

        /// <summary>
        /// Cuts the model with evenly spaced planes inside its bounding box: n - 1 across Z, m - 1
        /// across Y and o - 1 across X, so n = 4 gives planes at 1/4, 2/4 and 3/4 of the Z size and
        /// values of 1 or less add none. Each plane is stored in ContourPlane before the traversal
        /// because the per-geometry overload reads it from there, so these two steps must stay in
        /// this order.
        /// </summary>
        private void AddContours(Visual3D model1,  int o, int m, int n )
        {
            var bounds = Visual3DHelper.FindBounds(model1, Transform3D.Identity);
            for (int i = 1; i < n; i++)
            {
                ContourPlane = new HelixToolkit.Wpf.Plane3D(
                    new Point3D(0, 0, bounds.Location.Z + bounds.Size.Z * i / n),
                    new Vector3D(0, 0, 1));
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
            for (int i = 1; i < m; i++)
            {
                ContourPlane = new HelixToolkit.Wpf.Plane3D(
                    new Point3D(0, bounds.Location.Y + bounds.Size.Y * i / m, 0),
                    new Vector3D(0, 1, 0));
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
            for (int i = 1; i < o; i++)
            {
                ContourPlane = new HelixToolkit.Wpf.Plane3D(
                    new Point3D(bounds.Location.X + bounds.Size.X * i / o, 0, 0),
                    new Vector3D(1, 0, 0));
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
        }

        /// <summary>
        /// Plane handed from the slicing loop to the per-geometry contour callback; it only has
        /// meaning during a traversal.
        /// </summary>
        private Plane3D ContourPlane;

        /// <summary>
        /// Intersects one mesh with ContourPlane and joins the segments into polylines where
        /// endpoints lie within 1e-6. Each non-empty polyline is drawn as a thin green tube in the
        /// modelVisual field, which Draw clears on each redraw.
        /// </summary>
        private void AddContours(GeometryModel3D model, Transform3D transform)
        {
            var planePosition = ContourPlane.Position;
            var planeNormal = ContourPlane.Normal;
            var segs = MeshGeometryHelper.GetContourSegments(model.Geometry as MeshGeometry3D, planePosition, planeNormal);
            foreach (var s in MeshGeometryHelper.CombineSegments(segs.ToList(), 1E-6).ToList())
            {
                if (s.Count == 0)
                    continue;

                modelVisual.Children.Add(
                    new TubeVisual3D()
                    {
                        Diameter = 0.03,
                        Path = new Point3DCollection(s),
                        Fill = System.Windows.Media.Brushes.Green
                    });
            }
        }

        /// <summary>
        /// All ranges start at zero and end at the location's extents, and Max takes the largest so
        /// every axis shares one scale. Example: LX 10, LY 4 and LZ 2 give Max 10, so the box spans
        /// 1 × 0.4 × 0.2 in scene units. The 24-color palette is built on the first call only and
        /// kept afterwards.
        /// </summary>
        private void Init(IEnumerable<SensorPoint> input, LocationData info)
        {

            MinX = 0;
            MinY = 0;
            MinZ = 0;

            MaxX = info.LX;
            MaxY = info.LY;
            MaxZ = info.LZ;
            Max = Math.Max(Math.Max(MaxX, MaxY), MaxZ);

            if (_palette == null)
            {
                _palette = ColorTools.PRPD(24).Select(c => c.ToWpfColor()).ToArray();
            }
        }
        /// <summary>
        /// Voxel color table, filled lazily by Init; CreateModel indexes it, so Init must have run
        /// first.
        /// </summary>
        private Color[] _palette;
        /// <summary>
        /// Redraws the static scene layer: a blue sphere and channel label per sensor, the origin
        /// marker, height grid lines and the box outline. Clearing sensorVisual first keeps
        /// repeated calls from stacking copies.
        /// </summary>
        private void BuildSensors(LocationData info)
        {
            sensorVisual.Children.Clear();
            foreach (KeyValuePair<int, SensorPoint> i in info.Sensors)
            {
                Point3D position = new Point3D(
                        Scale(i.Value.X, 0, Max, 0,1),
                        Scale(i.Value.Y, 0, Max, 0,1),
                        Scale(i.Value.Z, 0, Max, 0,1));
                SphereVisual3D sph = new SphereVisual3D
                {
                    Center = position,
                    Fill = System.Windows.Media.Brushes.Blue,
                    Radius = .02,
                };
                sensorVisual.Children.Add(sph);
                // Sensor keys are shown one-based, so key 0 is labeled as channel 1.
                sensorVisual.Children.Add(new BillboardTextVisual3D
                {
                    Position = new Point3D(position.X, position.Y + 0.025, position.Z),
                    Text = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel} {i.Key + 1}",
                });
            }
            
            var sph1 = new SphereVisual3D
            {
                Center = new Point3D(0,0,0),
                Fill = System.Windows.Media.Brushes.DodgerBlue,
                Radius = .015,
            };
            sensorVisual.Children.Add(new BillboardTextVisual3D
            {
                Position = new Point3D(0,0,-0.04),
                Text = "0; 0; 0;",
            });
            sensorVisual.Children.Add(sph1);

            LinesVisual3D linesByZ = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.Gray,
                Thickness = 1,
            };
            // Nine gray lines in the X = 0 wall at equal Y steps of Max / 9, each running from the
            // floor to LZ and labeled with its Y value; for example, Max 9 puts them at Y = 1 to
            // 9.
            for (int i = 1; i <= 9; i++)
            {
                double q = Scale(i, 0, 9, 0, Max);
                var point = ScalePoint(0, q, info.LZ);
                linesByZ.Points.Add(ScalePoint(0, q, 0));
                linesByZ.Points.Add(point);
                sensorVisual.Children.Add(new BillboardTextVisual3D { Position = point, Text = $"{q.SmartRound()} m" });
            }
            sensorVisual.Children.Add(linesByZ);

            // LinesVisual3D treats the points as independent pairs, so each edge lists both
            // endpoints even where it continues the previous one; the 12 pairs below cover each of
            // the box's 12 edges exactly once.
            LinesVisual3D linesShape = new LinesVisual3D
            {
                Color = System.Windows.Media.Colors.DodgerBlue,
                Thickness = 2,
            };
            linesShape.Points.Add(new Point3D(0, 0, 0));
            linesShape.Points.Add(ScalePoint(info.LX, 0, 0));

            linesShape.Points.Add(ScalePoint(info.LX, 0, 0));
            linesShape.Points.Add(ScalePoint(info.LX, info.LY, 0));

            linesShape.Points.Add(ScalePoint(info.LX, info.LY, 0));
            linesShape.Points.Add(ScalePoint(info.LX, info.LY, info.LZ));

            linesShape.Points.Add(ScalePoint(info.LX, info.LY, info.LZ));
            linesShape.Points.Add(ScalePoint(info.LX, 0, info.LZ));

            linesShape.Points.Add(ScalePoint(info.LX, 0, info.LZ));
            linesShape.Points.Add(ScalePoint(0, 0, info.LZ));

            linesShape.Points.Add(ScalePoint(0, 0, info.LZ));
            linesShape.Points.Add(new Point3D(0, 0, 0));

            linesShape.Points.Add(ScalePoint(info.LX, 0, 0));
            linesShape.Points.Add(ScalePoint(info.LX, 0, info.LZ));

            linesShape.Points.Add(ScalePoint(info.LX, info.LY, info.LZ));
            linesShape.Points.Add(ScalePoint(0, info.LY, info.LZ));

            linesShape.Points.Add(ScalePoint(0, info.LY, info.LZ));
            linesShape.Points.Add(ScalePoint(0, 0, info.LZ));

            linesShape.Points.Add(ScalePoint(0, info.LY, 0));
            linesShape.Points.Add(ScalePoint(info.LX, info.LY, 0));

            linesShape.Points.Add(ScalePoint(0, info.LY, 0));
            linesShape.Points.Add(ScalePoint(0, info.LY, info.LZ));

            linesShape.Points.Add(ScalePoint(0, info.LY, 0));
            linesShape.Points.Add(ScalePoint(0, 0, 0));
            sensorVisual.Children.Add(linesShape);

            // Axis labels sit at the far end of each axis; the leading tab shifts the X and Y text
            // away from the corner.
            sensorVisual.Children.Add(new BillboardTextVisual3D { Position = ScalePoint(info.LX, 0, 0), Text = "\tX", Foreground = System.Windows.Media.Brushes.Red, FontSize = 14 });
            sensorVisual.Children.Add(new BillboardTextVisual3D { Position = ScalePoint(0, info.LY, 0), Text = "\tY", Foreground = System.Windows.Media.Brushes.Green, FontSize = 14 });
            sensorVisual.Children.Add(new BillboardTextVisual3D { Position = ScalePoint(0, 0, info.LZ), Text = "Z", Foreground = System.Windows.Media.Brushes.Blue, FontSize = 14 });
        }

        /// <summary>
        /// Converts a data-space point to scene space by dividing each coordinate by Max and
        /// clamping it to 0..1.
        /// </summary>
        Point3D ScalePoint(double x, double y, double z)
        {
            return new Point3D(Scale(x, 0, Max, 0, 1), Scale(y, 0, Max, 0, 1), Scale(z, 0, Max, 0, 1));
        }

        /// <summary>
        /// Redraws the whole view for a location and its points. Init must run first because
        /// CreateModel and BuildSensors read the ranges and palette it sets. A model is built when
        /// the settings are enabled or there are points, and if CreateModel returns null the method
        /// returns early, so BuildSensors is skipped and the sensor layer keeps its previous
        /// contents. Being async void, it hands control back to the caller at the first await.
        /// </summary>
        public async void Draw(LocationData info, IEnumerable<SensorPoint> points)
        {
            Init(points, info);

            plotVisual.Children.Clear();
            modelVisual.Children.Clear();

            if (ModelSettings.IsEnabled || points.Any())
            {
                var model = await CreateModel(points);
                if (model == null)
                    return;
                plotVisual.Children.Add(model);
            }

            BuildSensors(info);
        }
    }
}
