/*
 * Renders pulse data as a 3D surface, with period along X, amplitude as height and phase as depth,
 * and lets the user drag two boxes over it to pick a time and a band. Append records each axis's
 * range and calls Draw, which builds the grid off the UI thread in CreateDataArray and keeps only
 * the newest result. Mouse-down picks the box under the cursor, mouse-move shifts it by the
 * cursor's movement and raises FilterChanged, and mouse-up ends the drag. With UseFilterTimer on,
 * the event waits until 150 ms pass without a further change, so only the last position is
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using OxyPlot;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    public partial class Plot3DControl
    {
        /// <summary>
        /// Upper limit for the box centres and the filter width, matching the 0..1 span that
        /// CreateDataArray gives the surface on each axis.
        /// </summary>
        private const double MAXY = 1d;

        private Plot3DInput[] _data;
        /// <summary>
        /// Number of grid columns along the period axis; CreateDataArray scales Period to 0..127.
        /// </summary>
        private const int SR = 128;
        /// <summary>
        /// One-shot debounce timer: OnFilterChanged restarts it, and its tick stops it before
        /// raising FilterChanged.
        /// </summary>
        private readonly DispatcherTimer _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        
        public bool UseFilterTimer { get; set; } = true;

        private float _interpolation;

        private readonly OxyPalette _palette = OxyPalettes.Jet(256);
        private readonly OxyPalette _paletteSmall = OxyPalettes.Jet(24);
        private int SC = 256;
        /// <summary>
        /// The box being dragged, set on mouse-down and cleared on mouse-up; mouse-move does
        /// nothing while it is null.
        /// </summary>
        private Visual3D _visualMove;
        /// <summary>
        /// Last point under the cursor during a drag, so each mouse-move adds only the movement
        /// since the previous event.
        /// </summary>
        private Point3D? _position;
        private FilterChangedEventArgs _filterArgs;
        /// <summary>
        /// Incremented by each Draw; a background result is applied only if no later Draw began
        /// while it ran.
        /// </summary>
        private int _drawVersion;

        public Plot3DControl()
        {
            InitializeComponent();

            _filterTimer.Tick += _filterTimer_Tick;

            // Ten stops run from dark blue to dark red; the first two have alpha 50 and 150 and
            // the rest 175, so the start of the gradient is more transparent.
            surface.SurfaceBrush = BrushHelper.CreateGradientBrush(new[]
            {
               FA(Colors.DarkBlue, 50), FA(Colors.DarkBlue,  150), FA(Colors.Cyan,  175), FA(Colors.Cyan,  175),
                FA(Colors.Yellow,  175), FA(Colors.Yellow,  175), FA(Colors.Orange,  175), FA(Colors.Orange,  175),
                 FA(Colors.DarkRed,  175), FA(Colors.DarkRed, 175)

            });
        }

        public static Color FA(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(Plot3DControl), new UIPropertyMetadata(null));

        /// <summary>
        /// Maps value linearly from [min, max] to [minScale, maxScale] and clamps the result to
        /// that range, e.g. 180 in 0..360 onto 0..1 gives 0.5. When max equals min the result is
        /// NaN or infinite and minScale is returned, so if all periods are equal, every point lands
        /// in column 0.
        /// </summary>
        public static double Scale (double value, double min, double max, double minScale, double maxScale)
        {
            double response = minScale + (((value - min) / (max - min)) * (maxScale - minScale));
            if (double.IsNaN(response) || double.IsInfinity(response))
            {
                return minScale;
            }

            if (response < minScale)
            {
                return minScale;
            }

            if (response > maxScale)
            {
                return maxScale;
            }

            return response;
        }

        /// <summary>
        /// Axis ranges, set by Append and used both to place points and to label the axes; Reset
        /// redraws with whatever values they currently hold.
        /// </summary>
        public double MinZ { get; set; }
        public double MaxZ { get; set; }

        public double MinX { get; set; }
        public double MinY { get; set; }

        public double MaxX { get; set; }
        public double MaxY { get; set; }

        public Func<double, string> StringFormatX { get; set; }
        public Func<double, string> StringFormatY { get; set; }
        public Func<double, string> StringFormatZ { get; set; }

        /// <summary>
        /// Smoothing factor; above 0, CreateDataArray blends each cell toward the mean of its
        /// non-zero neighbours by this share.
        /// </summary>
        public float Interpolation
        {
            get => _interpolation;
            set => _interpolation = value;
        }

        /// <summary>
        /// Builds a 128 x sc height grid, with sc the phase span in whole units and at least 2.
        /// Each cell keeps the highest scaled amplitude among its points. Gaps are then filled, the
        /// grid is optionally smoothed, and each cell becomes the point (period share, amplitude
        /// 0..1, 1 - phase share).
        /// </summary>
        public Point3D[,] CreateDataArray(IEnumerable<Plot3DInput> input)
        {
            // Example: phases 0..360 give 360 rows; a span below 2 still gives 2.
            int sc = Math.Max(2, (int) (MaxY - MinY));
            SC = sc;
            float[,] data = new float[SR, sc];

            for (int i = 0; i < SR; i++)
            {
                for (int j = 0; j < sc; j++)
                {
                    // float.MinValue marks a cell no point has defined yet, which is distinct from
                    // a real height of 0.
                    data[i, j] = float.MinValue;
                }
            }

            foreach (Plot3DInput point in input)
            {
                if (point.Amp != 0d)
                {
                    var x = (int) Scale(point.Period, MinX, MaxX, 0, 127);
                    var y = (int) Scale(point.Phase, MinY, MaxY, 0, sc - 1);
                    var m = (float) Scale(point.Amp, MinZ, MaxZ, 0, 1);

                    for (int i = 0; i < sc; i++)
                    {
                        // A column that receives any point becomes fully defined: its untouched
                        // cells drop to 0, so the fill below carries no heights into them.
                        if (data[x, i] == float.MinValue)
                        {
                            data[x, i] = 0;
                        }
                    }

                    if (data[x, y] < m)
                    {
                        data[x, y] = m;
                    }
                }
            }

            float f = 0f;
            // Along each phase row, an undefined cell takes the last defined value to its left, or
            // 0 before the first one, so a column with no points repeats the previous column.
            for (int j = 0; j < sc; j++)
            {
                f = 0f;
                for (int i = 0; i < SR; i++)
                {
                    if (data[i, j] == float.MinValue)
                    {
                        data[i, j] = f;
                    }
                    else
                    {
                        f = data[i, j];
                    }
                }
            }
                    
            var array = new Point3D[SR, sc];

            // Runs after the fill, so Interpolate sees only defined values; it works in place, so
            // later cells read already smoothed neighbours. Example: factor 0.5, cell 0.2 and
            // neighbour mean 0.6 give 0.4.
            if (Interpolation > 0)
            {
                data.Interpolate(Interpolation);
            }
           
            for (int j = 0; j < SR; j++)
            {
                for (int i = 0; i < sc; i++)
                {
                    // Positions run from 0 to (SR-1)/SR and (sc-1)/sc, so the last column sits
                    // just short of 1; phase is flipped so that the first row lies at depth 1.
                    double fx = Scale(j, 0, SR, 0, 1);
                    double fy = Scale(i, 0, sc, 0, 1);

                    double z = data[j, i];

                    array[j, i] = new Point3D(fx, z, 1 - fy);
                }
            }

            return array;
        }

        /// <summary>
        /// Blends each non-zero cell in place with its right, upper and diagonal neighbours, which
        /// still hold their earlier values because the loops run upward. The last row and column
        /// stay unchanged. With 0.2 and 0.2 a cell keeps 0.64 of itself, takes 0.16 from each side
        /// and 0.04 from the diagonal. Any exception is caught and ignored.
        /// </summary>
        public static void BilinearInterpolation( float[,] data, int mx, int my, float fractionX =0.2f, float fractionY=0.2f)
        {
            try
            {
                for ( var x = 0; x < mx - 1; x++)
                {
                    for (var y = 0; y < my - 1; y++)
                    {
                        if (data[x, y] == 0)
                        {
                            continue;
                        }

                        data[x, y] = (1 - fractionX) * ((1 - fractionY) * data[x, y] + fractionY * data[x, y + 1]) +
                                     fractionX * ((1 - fractionY) * data[x + 1, y] + fractionY * data[x + 1, y + 1]);
                    }

                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Rounds value up to the next multiple of round: 37 with 10 gives 40, while 40 stays 40.
        /// </summary>
        private static double UpTo(double value, int round) => value % round == 0 ? value : Math.Round(value + (round - (value % round)));

        /// <summary>
        /// Stores a non-empty batch for Reset, takes each axis range from it and redraws;
        /// zero-amplitude points count toward the ranges even though CreateDataArray skips them. A
        /// null or empty batch changes nothing.
        /// </summary>
        public async Task Append(IEnumerable<Plot3DInput> data)
        {
            if (data == null)
            {
                return;
            }

            Plot3DInput[] input = data.ToArray();

            if (!input.Any())
            {
                return;
            }

            _data = input;

            MinX = input.Min(d => d.Period);
            MaxX = input.Max(d => d.Period);

            MinY = input.Min(d => d.Phase);
            MaxY = input.Max(d => d.Phase);

            MinZ = input.Min(d => d.Amp);
            MaxZ = input.Max(d => d.Amp);

            await Draw(data);
        }

        /// <summary>
        /// Converts x from period units to 0..1 using MinX..MaxX; values outside that range land on
        /// an edge.
        /// </summary>
        public void SetSelectionX(double x)
        {
            double time = Scale(x, MinX, MaxX, 0, 1);
            selectionSurface.Center = new Point3D(time, selectionSurface.Center.Y, selectionSurface.Center.Z);
        }

        /// <summary>
        /// Redraws the last appended data, and does nothing before the first Append.
        /// </summary>
        public async Task Reset()
        {
            if (_data == null)
            {
                return;
            }
            await Draw(_data);
        }

        private BillboardTextVisual3D[] EnumerateText(params BillboardTextVisual3D[] items) => items;


        /// <summary>
        /// The s1..s5 labels show the phase range, s10..s14 the period range and a1t..a5t the
        /// amplitude range.
        /// </summary>
        private void ResetScaleText()
        {
            BillboardTextVisual3D[] xText = { s1, s2, s3, s4, s5 };

            for (int i = 0; i < xText.Length; i++)
            {
                SetText(xText, i, MinY, MaxY, StringFormatY);
            }

            BillboardTextVisual3D[] yText = { s10, s11, s12, s13, s14 };
            for (int i = 0; i < yText.Length; i++)
            {
                SetText(yText, i, MinX, MaxX, StringFormatX);
            }

            BillboardTextVisual3D[] zText = { a1t, a2t, a3t, a4t, a5t };
            for (int i = 0; i < zText.Length; i++)
            {
                SetText(zText, i, MinZ, MaxZ, StringFormatZ);
            }
        }

        private static void SetText(BillboardTextVisual3D[] bilboards, int i, double min, double max, Func<double, string> format)
        {
            // Label i of n shows min + i/(n-1) of the range: with 0..360 and five labels, they
            // read 0, 90, 180, 270 and 360.
            double value = Scale(i, 0, bilboards.Length - 1, min, max);

            bilboards[i].Text = format == null ? value.ToString() : format(value);
        }

        /// <summary>
        /// Labels update at once, and the grid is built on a worker thread. A build is applied only
        /// if no newer Draw has started, so a slower, older build cannot overwrite a newer one.
        /// </summary>
        private async Task Draw(IEnumerable<Plot3DInput> pulses)
        {
            try
            {
                ResetScaleText();
                int version = ++_drawVersion;
                if (pulses.Any())
                {
                    Point3D[,] array = await Task.Run(() => CreateDataArray(pulses));
                    if (version == _drawVersion)
                    {
                        surface.Points = array;
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        private void OutDebugMessage(Exception exc)
        {

        }

        private void viewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                Point mousePos = e.GetPosition(viewport);

                var hits = Viewport3DHelper.FindHits(viewport.Viewport, mousePos);

                // The filter box wins when both boxes are hit. Its start point is the hit on the
                // box itself, while the time box starts from the nearest scene point, which is
                // what MouseMove measures against.
                Viewport3DHelper.HitResult filter = hits.FirstOrDefault(i => i.Visual == filterSurface);
                if (filter != null)
                {
                    _position = filter.Position;
                    _visualMove = filter.Visual;
                }
                else
                {
                    Viewport3DHelper.HitResult item = hits.FirstOrDefault(i => i.Visual == selectionSurface);
                    if (item != null)
                    {
                        _position = viewport.FindNearestPoint(mousePos);
                        _visualMove = item.Visual;
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void viewport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Released)
            {
                return;
            }

            _visualMove = null;
        }

        /// <summary>
        /// Width is clamped to 0..MAXY; without filterSurface, reads return 0 and writes are
        /// ignored.
        /// </summary>
        public double FilterWidth
        {
            get => filterSurface == null ? 0 : filterSurface.Height;
            set
            {
                if (filterSurface == null)
                {
                    return;
                }

                filterSurface.Height = Math.Min(Math.Max(value, 0), MAXY);
            }
        }

        public event FilterChangedEventHandler FilterChanged;

        private void _filterTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                _filterTimer.Stop();

                if (UseFilterTimer)
                {
                    // Raises only the args stored by the last OnFilterChanged; if UseFilterTimer
                    // was switched off in the meantime, the pending change is dropped.
                    FilterChanged?.Invoke(this, _filterArgs);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With no subscribers, nothing is stored or raised. Otherwise the new args replace any
        /// pending ones. With the timer on, restarting it turns a burst of moves into one event 150
        /// ms after the last; with it off, each call raises at once.
        /// </summary>
        protected virtual void OnFilterChanged(double w, double value, double time, FilterChangedEventArgs.FilterType type)
        {
            if (FilterChanged == null )
            {
                return;
            }

            _filterArgs = new FilterChangedEventArgs(w, value, time, type);

            if (UseFilterTimer)
            {
                _filterTimer.Stop();
                _filterTimer.Start();
            }
            else
            {
                FilterChanged?.Invoke(this, _filterArgs);
            }
        }

        public FilterChangedEventArgs FilterArgs => new FilterChangedEventArgs(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Area);

        #region [Mouse movement, resetting scale]

        private void viewport_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                if (_visualMove == null)
                {
                    return;
                }

                System.Windows.Point mousePos = e.GetPosition(viewport);
                Point3D? fine = viewport.FindNearestPoint(mousePos);

                if (fine != null)
                {
                    // The filter box moves along Z and the time box along X by the cursor's
                    // movement, each centre clamped to 0..MAXY, and the matching Area or Time
                    // change is then reported.
                    if (_visualMove == filterSurface)
                    {
                        double z = fine.Value.Z - _position.Value.Z;
                        if (_visualMove is BoxVisual3D box)
                        {
                            box.Center =
                                new Point3D(box.Center.X, box.Center.Y, Math.Min(Math.Max(box.Center.Z + z, 0), MAXY));

                            OnFilterChanged(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Area );
                        }
                    }
                    else if (_visualMove == selectionSurface)
                    {
                        var x = fine.Value.X - _position.Value.X;
                        if (_visualMove is BoxVisual3D box)
                        {
                            box.Center =
                                new Point3D(Math.Min(Math.Max(box.Center.X + x, 0), MAXY), box.Center.Y, box.Center.Z);
                            OnFilterChanged(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Time );

                        }
                    }

                    // The new point is the base for the next delta, so the box follows the cursor
                    // without jumping.
                    _position = fine;
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Reports the current box positions as a Time or Area change without moving anything.
        /// </summary>
        public void ResetTimeFilter() => OnFilterChanged(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Time);
        public void ResetAreaFilter() => OnFilterChanged(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Area);

        public void ResetAreaFilter(double value)
        {
            filterSurface.Center = new Point3D(filterSurface.Center.X, filterSurface.Center.Y, value);
            OnFilterChanged(FilterWidth, filterSurface.Center.Z, selectionSurface.Center.X, FilterChangedEventArgs.FilterType.Area);
        }

        private void viewport_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A middle double-click restores the default view; marking the event handled keeps the
            // viewport from also acting on the click.
            if (e.ChangedButton == MouseButton.Middle && e.ClickCount > 1)
            {
                ResetCamera();
                e.Handled = true;
            }
        }

        public void Zoom(double value) => viewport.CameraController.Zoom(value);

        private void ResetCamera()
        {
            try
            {
                // The look vector ends at (0.6, 0.4, 0.6), inside the unit cube the surface
                // occupies.
                viewport.Camera = new OrthographicCamera
                {
                    Position = new Point3D(2.7000000000000002, 1.7, 2.1000000000000001),
                    LookDirection = new Vector3D(-2.1000000000000001, -1.3, -1.5),
                    UpDirection = new Vector3D(0.0, 1.0, 0.0)
                };
            }
            catch
            {
            }
        }
        #endregion
    }
}
