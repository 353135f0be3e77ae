/*
 * Renders a set of 3D points as a density cloud of coloured boxes in a unit cube. The user can
 * drag a filter box inside the cloud, and each move is reported as data-unit ranges. Append sets
 * the axis bounds and calls Draw, which labels the axes and builds the model. CreateModel asks
 * GetMatrix to count points into a 3D grid and turns every non-empty cell into a box coloured by
 * its count. RangeSelect, SetFilterAteaSize and mouse or touch drags all move or resize the filter
 * box, then call ResetArrowOffset. That method realigns the three manipulators and raises
 * FilterChanged with the box's extents converted back through the Min/Max axis properties.
 */
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using HelixToolkit.Wpf;
using netExtensionLib.Wpf;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// Логика взаимодействия для Cloud3DControl.xaml
    /// </summary>
    public partial class Cloud3DControl : UserControl
    {
        #region fields
        /// <summary>
        /// Returns the same colour with only its alpha replaced.
        /// </summary>
        public static Color FA(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
        private readonly Color[] _palette;
        private const double MAXY = 1.0;
        /// <summary>
        /// Dependency property backed by TextProperty, so it can be bound from XAML.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(Cloud3DControl), new UIPropertyMetadata(null));

        private const int SR = 128;
        private int SC = 256;

        /// <summary>
        /// Linearly maps value from [min, max] onto [minScale, maxScale] and clamps the result into
        /// that range. For example, Scale(5, 0, 10, 0, 100) = 50, and Scale(15, 0, 10, 0, 100) =
        /// 150, clamped to 100. When max equals min the division yields NaN or infinity, so the
        /// result is minScale.
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double scale = minScale + ((value - min) / (max - min) * (maxScale - minScale));
            if (double.IsNaN(scale) || double.IsInfinity(scale))
                return minScale;
            if (scale < minScale)
                return minScale;
            if (scale > maxScale)
                return maxScale;
            else
                return scale;
        }

        private TouchUtils _touchUtils = new TouchUtils();
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public Func<double, string> StringFormatX { get; set; }
        public Func<double, string> StringFormatY { get; set; }
        public Func<double, string> StringFormatZ { get; set; }

        private float _interpolation;
        public float Interpolation
        {
            get { return _interpolation; }
            set { _interpolation = value; }
        }
        /// <summary>
        /// Builds the cloud geometry. Boxes are grouped by palette index, so there is one mesh and
        /// one material per colour in use rather than one model per cell. Returns null if anything
        /// throws, and Draw then leaves the plot empty.
        /// </summary>
        public ModelVisual3D CreateModel(IEnumerable<Plot3DInput> input, bool resetFilter)
        {
            try
            {
                var modelGroup = new ModelVisual3D();

                GeometryModel3D surface = null;
                var mg = new Model3DGroup();
                var d = new Dictionary<int, MeshBuilder>();
                var e = new Dictionary<int, MaterialGroup>();
                int m = 0;
               
                Color c;
                int[,,] matrix;
                int mx, my, mz, max, mmx, mmy, mmz;
                // mx, my and mz are the grid dimensions, max is the highest cell count, and mmx,
                // mmy and mmz locate the first cell that reached it.
                matrix = GetMatrix(input, out mx, out my, out mz, out max, out mmx, out mmy, out mmz);
                // Boxes are 1/mx wide while their centres are 1/(mx-1) apart, so neighbouring
                // boxes leave a small gap.
                double blackSizeX = 1 / (double)mx, blackSizeY = 1 / (double)my, blackSizeZ = 1 / (double)mz;
                for (int x = 0; x < mx; x++)
                {
                    for (int y = 0; y < my; y++)
                    {
                        for (int z = 0; z < mz; z++)
                        {
                            if (matrix[x, y, z] != 0)
                            {
                                // Colour index is proportional to the cell count relative to the
                                // densest cell. With 24 colours, a cell holding max gets index 23
                                // and one holding half of max gets (int)11.5 = 11.
                                m = (int)Scale(matrix[x, y, z], 0, max, 0, _palette.Length - 1);
                                c = _palette[m];
                                MeshBuilder mb;
                                // A material is created only together with a new builder, so each
                                // palette index gets its material once.
                                if (!d.TryGetValue(m, out mb))
                                {
                                    mb = new MeshBuilder { CreateNormals = false, CreateTextureCoordinates = false };
                                    d.Add(m, mb);
                                    MaterialGroup mt;
                                    if (!e.TryGetValue(m, out mt))
                                    {
                                        var brush = new SolidColorBrush(c);
                                        // The fourth argument grows from 0.6 for the lowest
                                        // palette index to 1.0 for the highest.
                                        mt = MaterialHelper.CreateMaterial(brush, null, brush, Scale(m, 0, _palette.Length - 1, 0.6, 1.0), 80, true) as MaterialGroup;
                                        e.Add(m, mt);
                                    }
                                }
                                var px = Scale(x, 0, mx - 1, 0, 1.0);
                                var py = Scale(y, 0, my - 1, 0, 1.0);
                                // The Z axis is inverted: grid row 0 is drawn at Z = 1 and the
                                // last row at Z = 0. RangeSelect, CrossSelect and ResetArrowOffset
                                // all apply the same 1 - value flip.
                                var pz = 1.0-Scale(z, 0, mz - 1, 0, 1.0);
                                mb.AddBox(new Point3D(px, py, pz), blackSizeX, blackSizeY, blackSizeZ);
                            }
                        }
                    }
                }
                // One GeometryModel3D per colour, all collected in a single Model3DGroup.
                foreach (var kv in d)
                {
                    surface = new GeometryModel3D
                    {
                        Geometry = kv.Value.ToMesh(freeze:false),
                        Material = e[kv.Key],
                    };
                    mg.Children.Add(surface);
                }
                modelGroup.Content = mg;
                if (resetFilter)
                {
                    // Only Y and Z are taken from the densest cell; the filter box keeps its
                    // current X centre.
                    var px = Scale(mmx, 0, mx - 1, 0, 1.0);
                    var py = Scale(mmy, 0, my - 1, 0, 1.0);
                    var pz = 1.0 - Scale(mmz, 0, mz - 1, 0, 1.0);
                    filterSurface.Center = new Point3D(filterSurface.Center.X, py, pz);
                    ResetArrowOffset();
                }
                return modelGroup;
            }
            catch
            {
                return null;
            }
        }

        #region filter
        private bool _usePhaseOnFiltration;
        public bool UsePhaseOnFiltration
        {
            get { return _usePhaseOnFiltration; }
            set { _usePhaseOnFiltration = value; }
        }
        /// <summary>
        /// Positions and sizes the filter box from data-unit ranges. F maps to the box's Z
        /// (Height), D to its Y (Width) and P to its X (Length). Example: MinZ=0, MaxZ=400, minF=0,
        /// maxF=100 gives f0=0 and f1=0.25, so Height=0.25 and centre Z=(0.75+1)/2=0.875 on the
        /// inverted axis.
        /// </summary>
        public void RangeSelect(double minF, double maxF,double minD, double maxD,double minP, double maxP)
        {
            var f0 = Scale(minF, MinZ, MaxZ, 0.0, 1.0);
            var f1 = Scale(maxF, MinZ, MaxZ, 0.0, 1.0);
            var d0 = Scale(minD, MinY, MaxY, 0.0, 1.0);
            var d1 = Scale(maxD, MinY, MaxY, 0.0, 1.0);
            var p0 = Scale(minP, MinX, MaxX, 0.0, 1.0);
            var p1 = Scale(maxP, MinX, MaxX, 0.0, 1.0);
            // When phase filtering is off, the box spans the whole X range: Length 1 centred at
            // 0.5.
            double centreZ = 0.5;
            if (_usePhaseOnFiltration)
            {
                filterSurface.Length = p1 - p0;
                centreZ = (p0 + p1) / 2.0;
            }
            else
            {
                filterSurface.Length = 1;
            }
            filterSurface.Width = d1 - d0;
            filterSurface.Height = f1 - f0;
            filterSurface.Center = new Point3D(centreZ, (d0 + d1) / 2.0, (1-f1 + 1-f0) / 2.0);
            ResetArrowOffset();
        }

        /// <summary>
        /// Draws two guide lines through (pp, pd, pf): the first point pair runs the full Z extent,
        /// the second the full Y extent. F is flipped like the cloud's Z axis.
        /// </summary>
        public void CrossSelect(double p, double d, double f)
        {
            crossLines.Points.Clear();
            var pp = Scale(p, MinX, MaxX, 0.0, 1.0);
            var pd = Scale(d, MinY, MaxY, 0.0, 1.0);
            var pf = 1.0-Scale(f, MinZ, MaxZ, 0.0, 1.0);
            crossLines.Points.Add(new Point3D(pp,pd, 0));
            crossLines.Points.Add(new Point3D(pp,pd, 1));
            crossLines.Points.Add(new Point3D(pp, 0,pf));
            crossLines.Points.Add(new Point3D(pp, 1,pf));
        }
        /// <summary>
        /// Places each manipulator at the box centre, offset by half the box size along its axis.
        /// It then converts the box extents back to data units and raises FilterChanged. Every path
        /// that moves or resizes the box ends here.
        /// </summary>
        private void ResetArrowOffset()
        {
            tmx.Position = filterSurface.Center;
            tmy.Position = filterSurface.Center;
            tmz.Position = filterSurface.Center;
            tmx.Offset = new Vector3D(0, 0, filterSurface.Height / 2);
            tmy.Offset = new Vector3D(0, filterSurface.Width / 2, 0);
            tmz.Offset = new Vector3D(filterSurface.Length / 2, 0, 0);
            // Inverse of RangeSelect. With centre Z 0.875 and Height 0.25, Frequancy is Scale(0)
            // to Scale(0.25), i.e. 0 to 100 when MinZ=0 and MaxZ=400. Scale clamps each bound to
            // the Min/Max range.
            var filter = new CloudFilterEventArgs
            {
                Phase = new FilterRange(Scale(tmz.Position.X - filterSurface.Length / 2, 0, 1, MinX, MaxX),
                                    Scale(tmz.Position.X + filterSurface.Length / 2, 0, 1, MinX, MaxX)),
                Frequancy = new FilterRange(Scale(1 - tmz.Position.Z - filterSurface.Height / 2, 0, 1, MinZ, MaxZ),
                                         Scale(1 - tmz.Position.Z + filterSurface.Height / 2, 0, 1, MinZ, MaxZ)),
                Duration = new FilterRange(Scale(tmz.Position.Y - filterSurface.Width / 2, 0, 1, MinY, MaxY),
                                         Scale(tmz.Position.Y + filterSurface.Width / 2, 0, 1, MinY, MaxY))
            };
            Filter = filter;
            OnFilterChanged(Filter);
        }
        public CloudFilterEventArgs Filter { get; set; }
        public event CloudFilterEventHandler FilterChanged;
        protected virtual void OnFilterChanged(CloudFilterEventArgs e) => FilterChanged?.Invoke(this, e);
        #endregion filter
        /// <summary>
        /// Counts the input points into a 3D histogram. X is Period, Y is Phase and Z is Amp.
        /// </summary>
        private int[,,] GetMatrix(IEnumerable<Plot3DInput> input,  out int mx, out int my, out int mz, out int max, out int mmx, out int mmy, out int mmz )
        {
            mmx = 0;
            mmy = 0;
            mmz = 0;
            max = 0;
            // One cell per 10 data units with at least 15 cells. A range of 400 gives 40 cells,
            // and a range of 100 gives 15.
            mx = Math.Max((int)((MaxX - MinX) / 10), 15);
            my = Math.Max((int)((MaxY - MinY) / 10), 15);
            mz = Math.Max((int)((MaxZ - MinZ) / 10), 15);
            int[,,] matrix = new int[mx, my, mz];
            foreach (var item in input)
            {
                // Scale clamps into 0..mx-1 before truncation, so points outside the bounds fall
                // into the edge cells instead of overflowing the array.
                var sx = (int)Scale(item.Period, MinX, MaxX, 0, mx - 1);
                var sy = (int)Scale(item.Phase, MinY, MaxY, 0, my - 1);
                var sz = (int)Scale(item.Amp, MinZ, MaxZ, 0, mz - 1);
                matrix[sx, sy, sz]++;
                // The strict comparison keeps the first cell that reached the highest count when
                // several tie. Empty input leaves max and the location at 0.
                if (matrix[sx, sy, sz] > max)
                {
                    max = matrix[sx, sy, sz];
                    mmx = sx;
                    mmy = sy;
                    mmz = sz;
                }
            }
            return matrix;
        }

        /// <summary>
        /// Rounds value up to the next multiple of round: 230 gives 230 + 70 = 300, and 300 stays
        /// 300.
        /// </summary>
        private static double UpTo(double value, int round)
        {
            var modulus = value % round;
            if (modulus == 0)
                return value;
            else
                return Math.Round(value + (round - modulus));
        }
        /// <summary>
        /// Each axis bound uses the supplied value or, if it is null, the data's own minimum or
        /// maximum. Null or empty data only clears the plot and keeps the previous _data and
        /// bounds.
        /// </summary>
        public void Append(IEnumerable<Plot3DInput> data, double? x0, double? x1, double? y0, double? y1, double? z0, double? z1)
        {
            if (data == null || data.Any() == false)
            {
                plotVisual.Children.Clear();
                return;
            }
            crossLines.Points.Clear();
            _data = data.ToArray();
            if (x0.HasValue)
                MinX = x0.Value;
            else
                MinX = _data.Min(d => d.Period);
            if (x1.HasValue)
                MaxX = x1.Value;
            else
                MaxX = _data.Max(d => d.Period);

            if (y0.HasValue)
                MinY = y0.Value;
            else
                MinY = _data.Min(d => d.Phase);
            if (y1.HasValue)
                MaxY = y1.Value;
            else
                MaxY = _data.Max(d => d.Phase);

            if (z0.HasValue)
                MinZ = z0.Value;
            else
                MinZ = _data.Min(d => d.Amp);
            if (z1.HasValue)
                MaxZ = z1.Value;
            else
                MaxZ = _data.Max(d => d.Amp);
            // Applied even to explicitly supplied bounds, so the Y and Z tops always end on a
            // multiple of 100.
            MaxY = UpTo(MaxY, 100);
            MaxZ = UpTo(MaxZ, 100);

            Draw(data, true);
        }
        Plot3DInput[] _data;
        /// <summary>
        /// Redraws the last appended data without moving the filter box to the densest cell.
        /// </summary>
        public void Reset()
        {
            if (_data == null)
                return;
            Draw(_data, false);
        }
        private BillboardTextVisual3D[] EnumerateText(params BillboardTextVisual3D[] items)
        {
            return items;
        }
        /// <summary>
        /// Each axis has five labels at evenly spaced values. MinZ=0 and MaxZ=400 give 0, 100, 200,
        /// 300 and 400.
        /// </summary>
        private void ResetScaleText()
        {
            var zs = EnumerateText(s1, s2, s3, s4, s5);
            for (int i = 0; i < zs.Length; i++)
                SetText(zs, i, MinZ, MaxZ, StringFormatZ);
            var xs = EnumerateText(s10, s11, s12, s13, s14);
            for (int i = 0; i < xs.Length; i++)
                SetText(xs, i, MinX, MaxX, StringFormatX);
            var ys = EnumerateText(a1t, a2t, a3t, a4t, a5t);
            for (int i = 0; i < ys.Length; i++)
                SetText(ys, i, MinY, MaxY, StringFormatY);
        }

        /// <summary>
        /// Without a formatter, the value is rounded to the nearest whole number.
        /// </summary>
        private static void SetText(BillboardTextVisual3D[] bilboards, int i, double min, double max, Func<double, string> format)
        {
            var k = Scale(i, 0, bilboards.Length - 1, min, max);
            bilboards[i].Text = format == null ? Math.Round(k).ToString() : format(k);
        }
        /// <summary>
        /// Labels are refreshed before the model is rebuilt. Exceptions are handed to
        /// OutDebugMessage and do not propagate.
        /// </summary>
        private void Draw(IEnumerable<Plot3DInput> pulses, bool resetFilter)
        {
            try
            {
                ResetScaleText();
                if (pulses.Any())
                {
                    plotVisual.Children.Clear();
                    ModelVisual3D md = CreateModel(pulses, resetFilter);
                    if (md == null)
                        return;
                    plotVisual.Children.Add(md);
                }
            }
            catch(Exception exc)
            {
                OutDebugMessage(exc);
            }
        }
        private void OutDebugMessage(Exception exc)
        {

        }
        public Cloud3DControl()
        {
            InitializeComponent();
            // Converts each palette entry into a WPF Color. CreateModel indexes into this array by
            // cell density.
            _palette = JalvaRel.Server.Diagnostic.Charts.PRPDControl.GetPalette(24).Colors.Select(c => Color.FromArgb(c.A, c.R, c.G, c.B)).ToArray();

            greenText.Text = string.Format("T2, {0}", Properties.Resources.Ns);
            blueText.Text = string.Format("T1, {0}", Properties.Resources.Ns);
            // Manipulator bindings are attached when the control becomes visible; see
            // Cloud3DControl_IsVisibleChanged.
            IsVisibleChanged += Cloud3DControl_IsVisibleChanged;
        }

        private void viewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                    return;
                var p = e.GetPosition(viewport);
                StartFilter(p);
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Begins a drag only when the topmost hit under the pointer is the filter box. It stores
        /// the hit point so MoveFilter can compute deltas from it. Returns whether a drag started.
        /// </summary>
        private bool StartFilter(Point p)
        {
            try
            {
                var result = Viewport3DHelper.FindHits(viewport.Viewport, p);
                if (result.Count > 0 && result[0].Visual == filterSurface)
                {
                   
                    _position = result[0].Position;
                    _moveVisual = result[0].Visual;
                    return true;
                }
                _moveVisual = null;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void viewport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _moveVisual = null;
        }
        /// <summary>
        /// A double tap resets the camera. Otherwise a touch on the filter box starts a drag and
        /// the event is marked handled.
        /// </summary>
        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            if (_touchUtils.IsDoubleTap(this, e))
            {
                ResetCamera();    
            }
            else
            {
                var p = e.GetTouchPoint(viewport);
                if (p != null && StartFilter(p.Position))
                    e.Handled = true;
            }
            base.OnPreviewTouchDown(e);
        }
        /// <summary>
        /// Ends any drag in progress.
        /// </summary>
        protected override void OnTouchUp(TouchEventArgs e)
        {
            _moveVisual = null;
            base.OnTouchUp(e);
        }
        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            var p = e.GetTouchPoint(viewport);
            // MoveFilter returns false after moving the box, and that is when the move is marked
            // handled. Moves only count while a drag started on the box is in progress.
            if (p != null && _moveVisual != null && !MoveFilter(p.Position))
                e.Handled = true;
            base.OnPreviewTouchMove(e);
        }
        /// <summary>
        /// Moves the box only while the left button is held and a drag begun by StartFilter is
        /// active.
        /// </summary>
        private void viewport_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var p = e.GetPosition(viewport);
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (_moveVisual != null)
                    {
                        MoveFilter(p);
                    }
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// Updates only the dimensions that are supplied and differ from the current ones.
        /// FilterChanged is raised only if at least one changed.
        /// </summary>
        public void SetFilterAteaSize(double? w, double? h, double? l)
        {
            bool changed = false;
            if (w.HasValue && filterSurface.Width != w.Value)
            {
                filterSurface.Width = w.Value;
                changed = true;
            }
            if (h.HasValue && filterSurface.Height != h.Value)
            {
                filterSurface.Height = h.Value;
                changed = true;
            }
            if (l.HasValue && filterSurface.Length != l.Value)
            {
                filterSurface.Length = l.Value;
                changed = true;
            }
            if (changed)
                ResetArrowOffset();
        }
        /// <summary>
        /// Moves the box by the distance between this hit point and the previous one. The drag
        /// stays active while the pointer is off the box, and moving resumes when it returns.
        /// </summary>
        private bool MoveFilter(Point p)
        {
            var result = Viewport3DHelper.FindHits(viewport.Viewport, p);
            if (result.Count > 0 && result[0].Visual == filterSurface)
            {
                var pos = result[0].Position;
                var dZ = pos.Z - _position.Value.Z;
                var dY = pos.Y - _position.Value.Y;
                var dX = pos.X - _position.Value.X;
                // Sizes are capped at the unit cube before the centre limits are computed.
                if (filterSurface.Length > 1)
                    filterSurface.Length = 1;
                if (filterSurface.Height > 1)
                    filterSurface.Height = 1;
                if (filterSurface.Width > 1)
                    filterSurface.Width = 1;
                // Along X the whole box is kept inside [0, 1]. Along Y and Z only the centre is
                // clamped to [0, 1].
                var minX = filterSurface.Length / 2;
                var maxX = 1 - filterSurface.Length / 2;
                filterSurface.Center = new Point3D(
                    Math.Min(Math.Max(filterSurface.Center.X + dX, minX), maxX),
                    Math.Min(Math.Max(filterSurface.Center.Y + dY, 0), 1),
                    Math.Min(Math.Max(filterSurface.Center.Z + dZ, 0), 1));
                ResetArrowOffset();
                // Stores this hit as the new reference, so the next move adds only the further
                // distance.
                _position = pos;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A middle-button double click resets the camera.
        /// </summary>
        private void viewport_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && e.ClickCount > 1)
            {
                ResetCamera();
                e.Handled = true;
            }
        }

        public void Zoom(double value)
        {
            viewport.CameraController.Zoom(value);
        }

        private void ResetCamera()
        {
            try
            {
                // The camera looks toward Position + LookDirection = (0.6, 0.4, 0.6), which lies
                // inside the unit cube holding the cloud.
                viewport.Camera = new OrthographicCamera
                {
                    Position = new Point3D(2.7, 1.7, 2.1),
                    LookDirection = new Vector3D(-2.1, -1.3, -1.5),
                    UpDirection = new Vector3D(0, 1, 0)
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drag state: the visual being dragged (null when no drag) and the last hit point on it.
        /// Both are set together in StartFilter.
        /// </summary>
        private Visual3D _moveVisual;
        private Point3D? _position;

        /// <summary>
        /// While a manipulator is dragged, this resyncs the arrows to the box and raises
        /// FilterChanged with the current box size.
        /// </summary>
        private void tmx_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                ResetArrowOffset();
        }

        /// <summary>
        /// The bindings are reapplied each time the control becomes visible. No binding is made if
        /// the Multiplier resource is missing or is not a LinearConverterMinMax.
        /// </summary>
        private void Cloud3DControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
               var m = Resources["Multiplier"] as LinearConverterMinMax;
                if (m == null)
                    return;
                // tmx follows Height (Z), tmy follows Width (Y) and tmz follows Length (X),
                // matching the offsets set in ResetArrowOffset.
                BindingOperations.SetBinding(this.tmx, Manipulator.ValueProperty, new Binding("Height") { Source = this.filterSurface, Converter = m });
                BindingOperations.SetBinding(this.tmy, Manipulator.ValueProperty, new Binding("Width") { Source = this.filterSurface, Converter = m });
                BindingOperations.SetBinding(this.tmz, Manipulator.ValueProperty, new Binding("Length") { Source = this.filterSurface, Converter = m } );

            }
        }

        /// <summary>
        /// Forwards the viewport's camera changes to subscribers.
        /// </summary>
        public event CameraChangedEventHandler CameraChanged;
        private void OnCameraChanged(ProjectionCamera camera) => CameraChanged?.Invoke(this, camera);

        private void viewport_CameraChanged(object sender, RoutedEventArgs e)
        {
            OnCameraChanged(viewport.Camera);
        }

        /// <summary>
        /// Reads or replaces the viewport camera directly.
        /// </summary>
        public ProjectionCamera Camera
        {
            get { return viewport.Camera; }
            set { viewport.Camera = value; }
        }
        #endregion fields
    }
}
