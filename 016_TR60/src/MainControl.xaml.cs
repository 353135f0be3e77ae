/*
 * A WPF control that draws a tank model and its located result events in a HelixToolkit viewport.
 * Model data enters through LoadFile or SetModel, FillModel3DContainer turns it into visuals, and
 * RenderView3D rebuilds the viewport's children from the shared gl-prefixed lists. AppendResult
 * replaces the event lists, computes error and peak ranges, creates the ResultController and marks
 * the lowest-error event. The slider, checkbox and button handlers change that shared state and
 * then redraw. Model.Tank must be set before AppendResult runs, because the controller's spatial
 * bounds come from the tank size.
 */
using HelixToolkit.Wpf;
using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using TR60.Core;
using static HelixToolkit.Wpf.Viewport3DHelper;

namespace TR60
{
    public partial class MainControl
    {
        public string glResultFilename;
        public string glModelFilename;

        /// <summary>
        /// Replaced as a whole by SetModel and filled in place by LoadFile; every drawing method
        /// reads geometry and colours from it.
        /// </summary>
        public TR60Model Model { get; internal set; } = new TR60Model();
        /// <summary>
        /// Holds the ranges edited by the sliders. AppendResult creates it and btnClearResult_Click
        /// sets it to null; RenderView3D draws the range box only while it exists.
        /// </summary>
        public ResultController glResultController;

        // 3D components
        public List<MeshElement3D> glResult3DContainer; // active
        /// <summary>
        /// Rebuilt by FillModel3DContainer; RenderView3D sorts it by opacity before adding it to
        /// the viewport.
        /// </summary>
        public List<MeshElement3D> glModel3DContainer; // active

        /// <summary>
        /// Every event passed to AppendResult, kept so that DefineDisplayArea can refill the
        /// displayed list.
        /// </summary>
        public List<ResultEvent> glResultList; // repository
        /// <summary>
        /// The events that are drawn: the lowest-error marker and the hull blob are both built from
        /// this list.
        /// </summary>
        public ObservableCollection<ResultEvent> glFilteredResultList; // active
        /// <summary>
        /// Count and peak extremes of the appended events; they seed the controller and are
        /// restored by btnResetSliders_Click.
        /// </summary>
        public ResultProperty glResultProperty;

        public BoxVisual3D glRangeBox; // if show range box choosen or slider
        /// <summary>
        /// One instance reused for every redraw: DrawRangeBox only swaps its points, so
        /// OnSliderMove can remove it and add it back by reference.
        /// </summary>
        public LinesVisual3D glLineRangeBox;

        // dynamic
        public BoxVisual3D gl3DTank;

        /// <summary>
        /// Six flags toggled one each by the ckbLocMethod handlers; indexes 0, 1 and 5 start true,
        /// and AppendResult restores that pattern.
        /// </summary>
        public bool[] glLocMethodFilter;
        /// <summary>
        /// Keyed by box centre; View3D_MouseMove looks up boxes hit under the cursor by their exact
        /// Center.
        /// </summary>
        public Dictionary<Point3D, int> glFilteredResult2Show;

        /// <summary>
        /// Lowest and highest Error of the last non-empty AppendResult; an empty call leaves both
        /// values as they were.
        /// </summary>
        public double EMin { get; private set; }
        public double EMax { get; private set; }

        /// <summary>
        /// Every collection is created here so the handlers can Clear and fill them without null
        /// checks before any file is loaded.
        /// </summary>
        public MainControl()
        {
            InitializeComponent();

            // 3D tank components
            glResultList = new List<ResultEvent>();
            glFilteredResultList = new ObservableCollection<ResultEvent>();
            glModel3DContainer = new List<MeshElement3D>();
            glResult3DContainer = new List<MeshElement3D>();
            glResultProperty = new ResultProperty();
            glRangeBox = new BoxVisual3D();
            glLineRangeBox = new LinesVisual3D();
            glLocMethodFilter = new bool[] { true, true, false, false, false, true };

            glFilteredResult2Show = new Dictionary<Point3D, int>();
        }

        /// <summary>
        /// Parses the bytes into the existing Model, then redraws through ResetAll; ResetAll has to
        /// run after the parse because it reads Model.Tank.
        /// </summary>
        public async Task LoadFile(byte[] data)
        {
            await Model.FromByteArray(data);
            await ResetAll();
        }

        /// <summary>
        /// Swaps in a ready model and redraws it; unlike ResetAll it does not call InitMapper.
        /// </summary>
        public void SetModel(TR60Model model)
        {
            Model = model;
            FillModel3DContainer();
            RenderView3D();
            ResetCamera();
        }

        /// <summary>
        /// The scene is built, drawn and framed before the mapper is initialised with 32, so the
        /// view is shown while that await runs.
        /// </summary>
        public async Task ResetAll()
        {
            FillModel3DContainer();
            RenderView3D();
            ResetCamera();

            await Model.InitMapper(32);
        }

        private void FillModel3DContainer()
        {
            // Without a tank nothing is built and the container is not cleared, so the visuals
            // already there stay in place.
            if (Model.Tank == null) return;
            glModel3DContainer.Clear();

            Point3D center;
            DiffuseMaterial mat;
            // The grid sits at z = -0.001, just under the tank floor at z = 0, so it does not
            // share a plane with the tank's bottom face. Both sides are 2 * lenx; with lenx = 4 it
            // is an 8 by 8 grid centred under the tank.
            GridLinesVisual3D linesVisual = new GridLinesVisual3D()
            {
                Center = new Point3D(Model.Tank.lenx / 2, Model.Tank.leny / 2, -0.001),
                Length = 2 * Model.Tank.lenx,
                Width = 2 * Model.Tank.lenx,
                Thickness = 0.01,
                MinorDistance = 0.5,
                MajorDistance = 1,
                LengthDirection = new Vector3D(1, 0, 0),
                Normal = new Vector3D(0, 0, 1),
            };
            mat = new DiffuseMaterial();
            mat.AmbientColor = System.Windows.Media.Color.FromRgb(0, 0, 0);
            mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
            linesVisual.Material = mat;
            linesVisual.BackMaterial = mat;

            // Add it to the container
            glModel3DContainer.Add(linesVisual);

            // A black ellipsoid of radius World.res at the origin, which is the corner of the tank
            // because the tank spans 0 to len on each axis.
            EllipsoidVisual3D ell = new EllipsoidVisual3D();
            ell.Center = new Point3D(0, 0, 0);
            ell.RadiusX = Model.World.res;
            ell.RadiusY = Model.World.res;
            ell.RadiusZ = Model.World.res;

            mat = new DiffuseMaterial();
            mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0));
            ell.Material = mat;

            // Add it to the container
            glModel3DContainer.Add(ell);

            // Tank
            gl3DTank = new BoxVisual3D();
            // The centre sits at half of each length, so the box spans [0, lenx] x [0, leny] x [0,
            // lenz]; with lenx = 2 the centre x is 1.
            center = new Point3D(Model.Tank.lenx / 2, Model.Tank.leny / 2, Model.Tank.lenz / 2);
            gl3DTank.Center = center;
            gl3DTank.Length = Model.Tank.lenx;
            gl3DTank.Width = Model.Tank.leny;
            gl3DTank.Height = Model.Tank.lenz;
            mat = new DiffuseMaterial();
            // Tank.trans is the alpha, which RenderView3D also relies on when it orders the
            // visuals.
            mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(Model.Tank.trans, Model.Tank.R, Model.Tank.G,
                                                                      Model.Tank.B));
            gl3DTank.Material = mat;

            // The back faces get the metal image, so the inside walls are textured when seen
            // through a transparent front.
            DiffuseMaterial material = new DiffuseMaterial
            {
                Brush = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Icons/metal.jpg", UriKind.RelativeOrAbsolute))),
            };
            gl3DTank.BackMaterial = material;

            // Cube x, y, z is the minimum corner and the centre is corner plus half the size; x =
            // 1 and lenx = 0.4 give centre x = 1.2.
            foreach (TR60.Core.Cube cube in Model.Cube)
            {
                BoxVisual3D box = new BoxVisual3D(); // create  cube 
                center = new Point3D(cube.x + cube.lenx / 2, cube.y + cube.leny / 2, cube.z + cube.lenz / 2);
                box.Center = center;
                box.Length = cube.lenx;
                box.Width = cube.leny;
                box.Height = cube.lenz;
                mat = new DiffuseMaterial();
                mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(cube.trans, cube.R, cube.G,
                                                                          cube.B));

                box.Material = mat;

                // Add it to the container
                glModel3DContainer.Add(box);
            }


            // Cylinder
            foreach (TR60.Core.Cylinder cylinder in Model.Cylinder)
            {
                // Point2 is Point1 shifted by lenx, leny, lenz, so those three values act as the
                // axis vector of the pipe; its diameter is twice the radius.
                PipeVisual3D pipe = new PipeVisual3D();
                pipe.Diameter = cylinder.radius * 2;
                pipe.Point1 = new Point3D(cylinder.x, cylinder.y, cylinder.z);
                pipe.Point2 = new Point3D(cylinder.x + cylinder.lenx, cylinder.y + cylinder.leny, cylinder.z + cylinder.lenz);

                mat = new DiffuseMaterial();
                mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(cylinder.trans, cylinder.R, cylinder.G,
                                                                      cylinder.B));

                pipe.Material = mat;

                // Add it to the container
                glModel3DContainer.Add(pipe);
            }

            // Cube Ascends
            foreach (TR60.Core.CubeAscend cubeA in Model.CubeAscend)
            {
                // Built the same way as the plain cubes, from the minimum corner plus half the
                // size.
                BoxVisual3D box = new BoxVisual3D(); // create  cube 
                center = new Point3D(cubeA.x + cubeA.lenx / 2, cubeA.y + cubeA.leny / 2, cubeA.z + cubeA.lenz / 2);
                box.Center = center;
                box.Length = cubeA.lenx;
                box.Width = cubeA.leny;
                box.Height = cubeA.lenz;
                mat = new DiffuseMaterial();
                mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(cubeA.trans, cubeA.R, cubeA.G,
                                                                          cubeA.B));
                box.Material = mat;

                // Add it to the container
                glModel3DContainer.Add(box);
            }



            // Bushings 
            foreach (TR60.Core.Bushing bushing in Model.Bushing)
            {
                // Same layout as the cylinders: start point plus an axis vector, diameter twice
                // the radius.
                PipeVisual3D pipe = new PipeVisual3D();
                pipe.Diameter = bushing.radius * 2;
                pipe.Point1 = new Point3D(bushing.x, bushing.y, bushing.z);
                pipe.Point2 = new Point3D(bushing.x + bushing.lenx, bushing.y + bushing.leny, bushing.z + bushing.lenz);

                mat = new DiffuseMaterial();
                mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(bushing.trans, bushing.R, bushing.G,
                                                                          bushing.B));
                pipe.Material = mat;

                // Add it to the container
                glModel3DContainer.Add(pipe);
            }

            // Sensors
            foreach (Sensor sensor in Model.Sensor)
            {
                // Each sensor is a sphere of radius World.res at its position, coloured from its
                // own ARGB values.
                SphereVisual3D sphere = new SphereVisual3D { Center = new Point3D(sensor.x, sensor.y, sensor.z), Radius = Model.World.res };
                mat = new DiffuseMaterial();
                mat.Brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(sensor.trans, sensor.R, sensor.G,
                                                                          sensor.B));
                sphere.Material = mat;

                // Add it to the container
                glModel3DContainer.Add(sphere);
            }
        }

        /// <summary>
        /// Replaces all results rather than adding to them: both lists are cleared first. An empty
        /// input still creates a controller, with peaks and count taken from whatever
        /// glResultProperty holds.
        /// </summary>
        public void AppendResult(IEnumerable<ResultEvent> results)
        {
            glFilteredResultList.Clear();

            glResultList.Clear();

            foreach (ResultEvent res in results)
            {
                glResultList.Add(res);
            }
            glResultProperty.Count = glResultList.Count();

            if (results.Any())
            {
                EMin = results.Min(r => r.Error);
                EMax = results.Max(r => r.Error);

                // Sorting and taking the first element gives the highest and lowest peakA.
                glResultProperty.MaxPeak = glResultList.OrderByDescending(a => a.peakA).FirstOrDefault().peakA;
                glResultProperty.MinPeak = glResultList.OrderBy(a => a.peakA).FirstOrDefault().peakA;

                // don't crop
                glResultList.ForEach(x => glFilteredResultList.Add(x));

                // Reset the location method filter to its defaults
                for (int i = 0; i < 2; ++i) glLocMethodFilter[i] = true;
                for (int i = 2; i < 5; ++i) glLocMethodFilter[i] = false;
                glLocMethodFilter[5] = true;
            }

            // Spatial bounds start at the whole tank, 0 to len on each axis, and peak bounds at
            // the observed extremes; the final 0 and 360 are passed as given.
            glResultController = new ResultController(0, 0, 0, Model.Tank.lenx, Model.Tank.leny, Model.Tank.lenz,
                                                    glResultProperty.MinPeak, glResultProperty.MaxPeak, glResultProperty.Count, 0, 360);

            // The result container is rebuilt before RenderView3D copies it into the viewport.
            FillResult3DContainer();
            RenderView3D();
        }

        /// <summary>
        /// Builds a convex-hull mesh around the event locations. Duplicate points are removed
        /// before MIConvexHull runs, using 1E-10 as its tolerance. Returns null when the hull has
        /// no points; RenderView3D catches any exception thrown here.
        /// </summary>
        private Model3DGroup GetBlob(IEnumerable<ResultEvent> input, Material material)
        {
            MeshBuilder builder = new MeshBuilder();
            List<Point3D> pointsHull = new List<Point3D>();
            foreach (ResultEvent result in input)
            {
                // this is what we need.
                pointsHull.Add(new Point3D(result.locx, result.locy, result.locz));
            }
            // The builder holds nothing, so ToMesh gives an empty geometry whose positions and
            // indices are replaced below.
            MeshGeometry3D mshGeo = builder.ToMesh();
            var result2 = ConvexHull.Create(pointsHull.Distinct(new Point3DComparer()).Select(p => new VertexRandom(p))
                .ToList(), 1E-10);
            if (result2?.Result?.Points == null) return null;
            var pointsHull2 = result2.Result.Points.ToList();
            var hullFace = result2.Result.Faces.ToList();
            //create a new mesh with the computed points (without interior ones)
            pointsHull.Clear();
            // Positions are written in the order of the hull's vertex list, so an index into
            // pointsHull2 is also an index into the mesh positions.
            pointsHull.AddRange(pointsHull2.Select(p => new Point3D(p.Position[0], p.Position[1], p.Position[2])));
            mshGeo.Positions = new Point3DCollection(pointsHull);
            //triangales of face of the hull
            Int32Collection faces = new Int32Collection();
            foreach (var face in hullFace)
            {
                foreach (var v in face.Vertices)
                {
                    // Each face adds its vertices in the order the hull returns them. IndexOf is a
                    // linear search, so this step grows with faces times hull vertices.
                    faces.Add(pointsHull2.IndexOf(v));
                }
            }
            mshGeo.TriangleIndices = faces;

            GeometryModel3D myHull = new GeometryModel3D()
            {
                Geometry = mshGeo,
                Material = material,
            };

            return new Model3DGroup
            {
                Children = { myHull }
            };
        }

        /// <summary>
        /// Returns a solid brush, animated from color to to when animate is set. AutoReverse plays
        /// it back again and SpeedRatio 3 shortens each pass: with msspan = 1000 each direction
        /// takes about 333 ms. AccelerationRatio 1 makes each pass start slow and end fast.
        /// </summary>
        private static Brush GetBrush(System.Windows.Media.Color color, System.Windows.Media.Color to, bool animate, RepeatBehavior span, int msspan)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            if (animate)
            {
                var animation = new ColorAnimation(color, to, new Duration(TimeSpan.FromMilliseconds(msspan)));

                animation.DecelerationRatio = 0.0;
                animation.AccelerationRatio = 1.0;
                animation.AutoReverse = true;
                animation.RepeatBehavior = span;
                animation.SpeedRatio = 3;

                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
            return brush;
        }

        /// <summary>
        /// Marks the single event with the lowest Error with a pulsing sphere and writes its
        /// location to tbLocation; with no displayed events the container stays empty and the text
        /// is left unchanged.
        /// </summary>
        private void FillResult3DContainer()
        {
            // any event
            glResult3DContainer.Clear();

            if (glFilteredResultList.Count > 0)
            {
                // OrderBy is stable, so when two events share the lowest Error the earlier one in
                // the list is chosen.
                ResultEvent res = glFilteredResultList.OrderBy(r => r.Error).FirstOrDefault();
                var locx = res.locx;
                var locy = res.locy;
                var locz = res.locz;
                // Each coordinate is shown to one decimal, separated by spaces; 1.234, 5, 0.06
                // becomes "1.2 5.0 0.1".
                tbLocation.Text = locx.ToString("F1") + " " + locy.ToString("F1") + " " + locz.ToString("F1");

                SphereVisual3D sphere = new SphereVisual3D { Center = new Point3D(locx, locy, locz), Radius = Model.World.res };
                DiffuseMaterial mat = new DiffuseMaterial();
                // The marker pulses from red to blue and back without end.
                mat.Brush = GetBrush(Colors.Red, Colors.Blue, true, RepeatBehavior.Forever, 1000);
                sphere.Material = mat;
                // Add it to the container
                glResult3DContainer.Add(sphere);
            }
        }

        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            RenderView3D();
        }

        /// <summary>
        /// Rebuilds the viewport after its first two children. Order: result marker, model visuals
        /// from opaque to transparent, range box, hull blob, and the tank last. Putting the result
        /// container first lets hit tests reach the event before the model around it.
        /// </summary>
        private void RenderView3D()
        {
            // Update Display
            List<MeshElement3D> active3DContainer = new List<MeshElement3D>();

            // putting the glResult3DContainer in the very first element so that
            // it picks the event instead of the..
            active3DContainer.AddRange(glResult3DContainer);
            // Sorts by alpha from high to low, so alphas 255, 60, 255 give 255, 255, 60 and
            // transparent visuals come after opaque ones. Every element must have a
            // DiffuseMaterial with a SolidColorBrush, which holds for all the visuals
            // FillModel3DContainer adds.
            glModel3DContainer.Sort((a, b) =>
            {
                DiffuseMaterial matA = a.Material as DiffuseMaterial;
                DiffuseMaterial matB = b.Material as DiffuseMaterial;
                SolidColorBrush brushA = matA.Brush as SolidColorBrush;
                SolidColorBrush brushB = matB.Brush as SolidColorBrush;
                return brushB.Color.A.CompareTo(brushA.Color.A);
            });
            active3DContainer.AddRange(glModel3DContainer);

            // The first two children are never removed.
            while (View3D.Children.Count > 2)
            {
                View3D.Children.RemoveAt(View3D.Children.Count - 1);
            }

            foreach (MeshElement3D model in active3DContainer)
            {
                View3D.Children.Add(model);
            }

            if (glResultController != null)
            {
                DrawRangeBox();
                View3D.Children.Add(glLineRangeBox);
            }

            // The blob is drawn in red from every displayed event; a hull failure only writes its
            // message to the console, so the tank is still added.
            if (glFilteredResultList != null && glFilteredResultList.Count > 0)
            {
                try
                {
                    Model3DGroup model3DGroup = GetBlob(glFilteredResultList, MaterialHelper.CreateMaterial(Colors.Red, 0.7));
                    if (model3DGroup != null)
                    {
                        ModelVisual3D modelVisual3D = new ModelVisual3D();
                        modelVisual3D.Content = model3DGroup;
                        View3D.Children.Add(modelVisual3D);
                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            // The tank is added after everything inside it, so its transparent walls blend over
            // elements already in the scene.
            if (gl3DTank != null) View3D.Children.Add(gl3DTank);
        }


        /// <summary>
        /// Does nothing before AppendResult has run. The controller is set to null last, after the
        /// redraw, so later renders skip the range box.
        /// </summary>
        private void btnClearResult_Click(object sender, RoutedEventArgs e)
        {
            if (glResultController == null) return;

            glResultList.Clear();
            glFilteredResultList.Clear();
            glResult3DContainer.Clear();

            glResultProperty.Reset();

            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
            tbLocation.Text = "";
            glResultController = null;
        }

        private void btnResetCamera_Click(object sender, RoutedEventArgs e)
        {
            ResetCamera();
        }

        /// <summary>
        /// Puts the camera at (-lenx, -2 leny, 2 lenz) and aims it at the tank centre, giving a
        /// direction of centre minus position. For a 2 x 2 x 2 tank it sits at (-2, -4, 4) and
        /// looks along (3, 5, -3). Without a tank box there is nothing to frame.
        /// </summary>
        private void ResetCamera()
        {
            if (gl3DTank == null) return;

            camera.Position = new Point3D(-1 * Model.Tank.lenx, -2 * Model.Tank.leny, 2 * Model.Tank.lenz);
            camera.LookDirection = new Vector3D(Model.Tank.lenx / 2 + 1 * Model.Tank.lenx, Model.Tank.leny / 2 - (-2 * Model.Tank.leny), Model.Tank.lenz / 2 - 2 * Model.Tank.lenz);
            camera.UpDirection = new Vector3D(0, 0, 1);
        }

        /// <summary>
        /// Copies every stored event into the displayed list, with no filtering.
        /// </summary>
        private void DefineDisplayArea()
        {
            glFilteredResultList.Clear();

            glResultList.ForEach(x =>
            {
                glFilteredResultList.Add(x);
            });
        }

        /// <summary>
        /// Keeps each minimum no greater than its maximum: when a minimum slider reaches its
        /// maximum the maximum is moved up to it, and when a maximum slider reaches its minimum the
        /// minimum moves down. MinX = 3 against MaxX = 2.5 makes MaxX 3. glResultController must
        /// exist.
        /// </summary>
        private void OnSliderMove(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (((Slider)e.Source).Name == "sldXmin")
            {
                if (glResultController.MinX >= glResultController.MaxX) glResultController.MaxX = glResultController.MinX;
            }
            if (((Slider)e.Source).Name == "sldXmax")
            {
                if (glResultController.MinX >= glResultController.MaxX) glResultController.MinX = glResultController.MaxX;
            }
            if (((Slider)e.Source).Name == "sldYmin")
            {
                if (glResultController.MinY >= glResultController.MaxY) glResultController.MaxY = glResultController.MinY;
            }
            if (((Slider)e.Source).Name == "sldYmax")
            {
                if (glResultController.MinY >= glResultController.MaxY) glResultController.MinY = glResultController.MaxY;
            }
            if (((Slider)e.Source).Name == "sldZmin")
            {
                if (glResultController.MinZ >= glResultController.MaxZ) glResultController.MaxZ = glResultController.MinZ;
            }
            if (((Slider)e.Source).Name == "sldZmax")
            {
                if (glResultController.MinZ >= glResultController.MaxZ) glResultController.MinZ = glResultController.MaxZ;
            }
            if (((Slider)e.Source).Name == "sldPeakMin")
            {
                if (glResultController.MinPeak >= glResultController.MaxPeak) glResultController.MaxPeak = glResultController.MinPeak;
            }
            if (((Slider)e.Source).Name == "sldPeakMax")
            {
                if (glResultController.MinPeak >= glResultController.MaxPeak) glResultController.MinPeak = glResultController.MaxPeak;
            }

            // While dragging, only the range box and the tank are replaced, and the tank is added
            // after the box so it stays last; the full redraw waits for OnSliderMouseUp.
            View3D.Children.Remove(glLineRangeBox);
            View3D.Children.Remove(gl3DTank);
            DrawRangeBox();
            View3D.Children.Add(glLineRangeBox);
            View3D.Children.Add(gl3DTank);
        }

        /// <summary>
        /// Runs the full redraw once the drag ends.
        /// </summary>
        private void OnSliderMouseUp(object sender, MouseButtonEventArgs e)
        {
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        /// <summary>
        /// LinesVisual3D joins the points in pairs, so these 24 points give the 12 edges of the
        /// range box: four along X, then four along Z, then four along Y.
        /// </summary>
        private void DrawRangeBox()
        {
            Point3DCollection pointCollectionX = new Point3DCollection();
            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MinZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MaxZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MinZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MaxZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MaxZ));



            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MinZ));

            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MinZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MinZ));

            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MinY, glResultController.MaxZ));
            pointCollectionX.Add(new Point3D(glResultController.MaxX, glResultController.MaxY, glResultController.MaxZ));

            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MinY, glResultController.MaxZ));
            pointCollectionX.Add(new Point3D(glResultController.MinX, glResultController.MaxY, glResultController.MaxZ));

            glLineRangeBox.Points = pointCollectionX;
            glLineRangeBox.Color = Colors.Yellow;
            glLineRangeBox.Thickness = 2;
        }

        /// <summary>
        /// Restores the bounds AppendResult set at the start, the whole tank and the full peak
        /// range, and shows every stored event again. glResultController must exist.
        /// </summary>
        private void btnResetSliders_Click(object sender, RoutedEventArgs e)
        {
            glResultController.MinX = 0;
            glResultController.MaxX = Model.Tank.lenx;
            glResultController.MinY = 0;
            glResultController.MaxY = Model.Tank.leny;
            glResultController.MinZ = 0;
            glResultController.MaxZ = Model.Tank.lenz;
            glResultController.MinPeak = glResultProperty.MinPeak;
            glResultController.MaxPeak = glResultProperty.MaxPeak;

            DefineDisplayArea();
            FillResult3DContainer();
            RenderView3D();
        }

        private void DrawPRPD()
        {
        }

        public void RestoreMaxWindow(object sender, EventArgs e)
        {
        }

        private void bdView3D_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Each ckbLocMethodN handler flips flag N - 1 and then rebuilds the marker and the scene,
        /// in the same order as OnSliderMouseUp.
        /// </summary>
        private void ckbLocMethod1_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[0] = !glLocMethodFilter[0];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        private void ckbLocMethod2_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[1] = !glLocMethodFilter[1];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        private void ckbLocMethod3_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[2] = !glLocMethodFilter[2];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        private void ckbLocMethod4_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[3] = !glLocMethodFilter[3];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        private void ckbLocMethod5_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[4] = !glLocMethodFilter[4];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }

        private void ckbLocMethod6_Click(object sender, RoutedEventArgs e)
        {
            glLocMethodFilter[5] = !glLocMethodFilter[5];
            FillResult3DContainer();
            RenderView3D();
            DrawPRPD();
        }


        /// <summary>
        /// Hit-tests the viewport at the cursor and collects, once per centre, the boxes whose
        /// centre is a key in glFilteredResult2Show.
        /// </summary>
        private void View3D_MouseMove(object sender, MouseEventArgs e)
        {
            // clear first
            Dictionary<Point3D, int> active = new Dictionary<Point3D, int>();

            Point point = e.GetPosition(View3D);
            IEnumerable<HitResult> hits = FindHits(View3D.Viewport, point);
            foreach (var hit in hits)
            {
                if (hit.Visual is BoxVisual3D)
                {
                    BoxVisual3D box = hit.Visual as BoxVisual3D;
                    // Point3D keys match only on exact coordinates, so a box is found only when
                    // its Center equals the stored key exactly.
                    if (glFilteredResult2Show.ContainsKey(box.Center) && !active.ContainsKey(box.Center))
                        active.Add(box.Center, glFilteredResult2Show[box.Center]);
                }
            }
            // Marks the event handled so it does not bubble to parent elements.
            e.Handled = true;
        }
    }
}
