/*
 * Draws a phase-resolved polar chart of pulses. Pulses from the checked channels of the bound
 * device are placed by phase angle and amplitude and painted as small squares into a bitmap.
 * Coloured sector areas are drawn on a separate canvas, and amplitude labels run along the two
 * axes. A new ItemsSource rebuilds the channel check list, sets the range held in
 * _minValue/_maxValue and redraws; OnRender creates the bitmap, and DrawPolar does nothing until
 * that has happened. DrawPolar enumerates GetPoints, which also records _firstChannel, then calls
 * ResetBlocks, which reads _firstChannel and the range to write the labels; the mouse wheel and
 * the filter flags only change that shared state and redraw.
 */
using JalvaRel.Data;
using netExtensionLib.Colors;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for PRPD3PControl.xaml
    /// </summary>
    public partial class PRPD3PControl : UserControl, INotifyPropertyChanged
    {
        #region Поля


        private static readonly System.Drawing.Color[] palette = ColorTools.PRPD(512);

        private readonly string _units;

        /// <summary>
        /// Width and height of root in pixels, refreshed at the start of each DrawPolar; 128 is
        /// only the value before the first draw.
        /// </summary>
        private double _bx = 128, _by = 128;

        /// <summary>
        /// The 40 axis labels in creation order: indices 0–19 lie along the horizontal row and
        /// 20–39 down the vertical column, with the centre position left out of each.
        /// </summary>
        private readonly List<TextBlock> _blocks = new List<TextBlock>();

        private readonly object _lock = new object();

        /// <summary>
        /// Amplitude at the centre of the plot; set to 0 by ItemsSourceChanged whenever it sets the
        /// range.
        /// </summary>
        private double _minValue;

        /// <summary>
        /// Bitmap the pulse squares are rendered into; created once in OnRender and required by
        /// DrawPolar before it draws anything.
        /// </summary>
        private System.Windows.Media.Imaging.RenderTargetBitmap buffer;

        private bool _isFiltered;

        /// <summary>
        /// Check-list entries, one per enabled channel; GetPoints uses only channels whose entry is
        /// checked.
        /// </summary>
        private ObservableCollection<PolarChannel> _channels = new ObservableCollection<PolarChannel>();

        /// <summary>
        /// Amplitude at the rim; also the half-width of the square plotting area, so both X and Y
        /// span -_maxValue..+_maxValue. Set by ItemsSourceChanged and moved by Zoom.
        /// </summary>
        private double _maxValue = 10;

        private bool _isNcScale = false;

        /// <summary>
        /// First checked channel met by the latest enumeration of GetPoints; decides whether
        /// ResetBlocks labels in plain amplitude or through ScaleBase.
        /// </summary>
        private IPdChannel<IComplexPulse> _firstChannel;

        #endregion Поля

        #region Конструктор


        public PRPD3PControl()
        {
            InitializeComponent();
            // Labels must exist before any draw, because ResetBlocks indexes _blocks directly.
            InitTextBlocks();
            channelList.ItemsSource = _channels;


            // Draws the default sector areas here, since WPF does not run the property-changed
            // callback for a default value.
            AreasChanged();
        }
        #endregion Конструктор

        #region Методы

        /// <summary>
        /// Возвращает масштабированное значение
        /// </summary>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="minScale"></param>
        /// <param name="maxScale"></param>
        /// <returns></returns>
        private double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            // Linear map from [min,max] onto [minScale,maxScale], clamped to that range; Scale(5,
            // 0, 20, 0, 1000) gives 250. min may exceed max, which reverses the direction. When
            // max equals min the division gives NaN or infinity and the result falls back to
            // minScale.
            double dValue = minScale + ((value - min) / (max - min)) * (maxScale - minScale);
            if (double.IsNaN(dValue) || double.IsInfinity(dValue))
                return minScale;

            if (dValue < minScale)
                return minScale;

            if (dValue > maxScale)
                return maxScale;

            return dValue;
        }
        private void InitTextBlocks()
        {
            // Horizontal row: 21 slots spread across the canvas width in twentieths, skipping slot
            // 10 at the centre, so 20 labels are placed at Top 500.
            for (int i = 0; i < 21; i++)
            {
                if (i == 10)
                    continue;

                TextBlock tb = new TextBlock();
                tb.LayoutTransform = new RotateTransform();
                cancas.Children.Add(tb);

                Canvas.SetTop(tb, 500);
                Canvas.SetLeft(tb, Scale(i, 0, 20, 0, cancas.Width));
                _blocks.Add(tb);
            }

            // Vertical column at Left 500 built the same way, giving _blocks indices 20–39; its
            // positions also use cancas.Width.
            for (int i = 0; i < 21; i++)
            {
                if (i == 10)
                    continue;

                TextBlock tb = new TextBlock();
                tb.LayoutTransform = new RotateTransform();
                cancas.Children.Add(tb);

                Canvas.SetLeft(tb, 500);
                Canvas.SetTop(tb, Scale(i, 0, 20, 0, cancas.Width));
                _blocks.Add(tb);
            }


        }
        public string Units => _units;

        internal void ResetBlocks()
        {
            try
            {
                // Decimals for the labels: 1 by default, 2 for a maximum in (0.1, 1], 3 for (0.01,
                // 0.1], 4 for (0.001, 0.01]; a _maxValue of 0.5 gives labels such as 0.25.
                int deltaroud = 1;
                if (_maxValue <= 1 && _maxValue > 0.1)
                {
                    deltaroud = 2;
                }
                else if (_maxValue <= 0.1 && _maxValue > 0.01)
                {
                    deltaroud = 3;
                }
                else if (_maxValue <= 0.01 && _maxValue > 0.001)
                {
                    deltaroud = 4;
                }

                // Without a channel, or for an HF one, labels are the plain range. Blocks before
                // the centre count down and blocks after it count up, so each shows its distance
                // from the centre. With range 0..10, blocks 0..9 read 10, 9, …, 1 and blocks
                // 10..19 read 1, …, 10.
                if (_firstChannel == null || _firstChannel.IsHF)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[i].Text = $"{Math.Round(DoubleTools.Scale(10 - i, 0, 10, _minValue, _maxValue), deltaroud)} {_units}";
                    }

                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[10 + i].Text = $"{Math.Round(DoubleTools.Scale(i + 1, 0, 10, _minValue, _maxValue), deltaroud)} {_units}";
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[20 + i].Text = $"{Math.Round(DoubleTools.Scale(10 - i, 0, 10, _minValue, _maxValue), deltaroud)} {_units}";
                    }

                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[30 + i].Text = $"{Math.Round(DoubleTools.Scale(i + 1, 0, 10, _minValue, _maxValue), deltaroud)} {_units}";
                    }
                }
                else
                {
                    // For other channels the plotted radius is a 0..1 fraction. Each label's
                    // fraction goes through DoubleTools.Scale with 0..1 and ScaleBase..0, the
                    // bounds GetPoints uses in the other order, and is always rounded to one
                    // decimal.
                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[i].Text = $"{Math.Round(DoubleTools.Scale(DoubleTools.Scale(10 - i, 0, 10, _minValue, _maxValue), 0, 1, _firstChannel.ScaleBase, 0), 1)} {_units}";
                    }

                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[10 + i].Text = $"{Math.Round(DoubleTools.Scale(DoubleTools.Scale(i + 1, 0, 10, _minValue, _maxValue), 0, 1, _firstChannel.ScaleBase, 0), 1)} {_units}";
                    }

                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[20 + i].Text = $"{Math.Round(DoubleTools.Scale(DoubleTools.Scale(10 - i, 0, 10, _minValue, _maxValue), 0, 1, _firstChannel.ScaleBase, 0), 1)} {_units}";
                    }

                    for (int i = 0; i < 10; i++)
                    {
                        _blocks[30 + i].Text = $"{Math.Round(DoubleTools.Scale(DoubleTools.Scale(i + 1, 0, 10, _minValue, _maxValue), 0, 1, _firstChannel.ScaleBase, 0), 1)} {_units}";
                    }
                }
            }
            catch { }
        }
        #endregion Методы

        #region Сектора

        /// <summary>
        /// Возвращает стандартные сектора
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<PolarPrpdArea> InitAreas()
        {
            // Builds three phase sets with the same layout, rotated by 0, 120 and 240 degrees, and
            // sorts the six areas by name so areas of the same kind sit together.
            List<PolarPrpdArea> collection = new List<PolarPrpdArea>();
            collection.AddRange(GetOnePhaseAreas(0, System.Windows.Media.Colors.Gold));
            collection.AddRange(GetOnePhaseAreas(120, System.Windows.Media.Colors.DarkGreen));
            collection.AddRange(GetOnePhaseAreas(240, System.Windows.Media.Colors.Red));
            return collection.OrderBy(i => i.Name);
            
        }

        private static IEnumerable<PolarPrpdArea> GetOnePhaseAreas(double shift, Color color)
        {
            PolarPrpdAreaPhase pp = PolarPrpdAreaPhase.A;
            // Only shifts of exactly 0, 120 and 240 pick a phase; any other shift stays phase A.
            switch ((int)shift)
            {
                case 0:
                    pp = PolarPrpdAreaPhase.A; break;
                case 120:
                    pp = PolarPrpdAreaPhase.B; break;
                case 240:
                    pp = PolarPrpdAreaPhase.C; break;
            }
            // Two opposite sectors at 45° and 225° plus the shift, wrapped into 0–360, then a
            // one-sector area at 90° plus the shift in the same colour at half alpha. For shift
            // 240 the sectors land at 285°, 105° and 330°, each 30° wide.
            yield return GetOne(pp, color, "ЧР в изоляции", new PolarPrpdSector((45 + shift) % 360, 30), new PolarPrpdSector((225 + shift) % 360, 30));
            yield return GetOne(pp, System.Windows.Media.Color.FromArgb(0x80, color.R, color.G, color.B), "Корона", new PolarPrpdSector((90 + shift) % 360, 30));
        }

        /// <summary>
        /// Возвращает сектор
        /// </summary>
        /// <param name="c">Цвет</param>
        /// <param name="name">Имя</param>
        /// <param name="sectors">Секторы</param>
        /// <returns></returns>
        private static PolarPrpdArea GetOne(PolarPrpdAreaPhase phase, Color c, string name, params PolarPrpdSector[] sectors)
            => new PolarPrpdArea
            {
                Name = name,
                Color = c,
                Sectors=new ObservableCollection<PolarPrpdSector>(sectors),
                 Phase= phase
            };
        /// <summary>
        /// Areas drawn on the overlay and totalled in DrawPolar. The default comes from InitAreas,
        /// evaluated once when the class is initialised, so every control keeping the default
        /// shares the same area objects, including their Count values.
        /// </summary>
        public IEnumerable<PolarPrpdArea> Areas
        {
            get { return (IEnumerable<PolarPrpdArea>)GetValue(AreasProperty); }
            set { SetValue(AreasProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Areas.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AreasProperty =
            DependencyProperty.Register("Areas", typeof(IEnumerable<PolarPrpdArea>), typeof(PRPD3PControl), new FrameworkPropertyMetadata(InitAreas(), new PropertyChangedCallback(AreasChanged)));

        static void AreasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PRPD3PControl vrc)
                vrc.AreasChanged();
        }

        /// <summary>
        /// Изменились секторы
        /// </summary>
        internal void AreasChanged()
        {
            try
            {
                // Rebuilds the overlay from scratch: removes all old paths, then adds one closed
                // path per sector of each enabled area; an exception leaves the overlay as far as
                // it got.
                areaCancas.Children.Clear();
                if (Areas != null)
                {
                    double angle, width;
                    foreach (var area in Areas.Where(i => i.IsEnabled))
                    {
                        foreach (var sector in area.Sectors)
                        {
                            angle = sector.Angle;
                            width = sector.Width;

                            List<Point> points = new List<Point>();
                            // Sector edges in 0–360 degrees, measured clockwise from the top as
                            // GetAreaPoint draws them; angle 45 with width 30 gives A0 30 and A1
                            // 60.
                            double A0 = PolarPrpdSector.GetAngle(angle, -width / 2);
                            double A1 = PolarPrpdSector.GetAngle(angle, width / 2);
                            if (A1 < A0)
                            {
                                A1 = Math.Round((A1 + 359.9) % 360d, 0);
                            }

                            // Corona-type sectors are a pie slice: the canvas centre followed by
                            // an arc at radius 0.8 stepped every tenth of the width.
                            if (sector.Type == PolarPrpdAreaType.Corona)
                            {
                                points.Add(new Point(areaCancas.Width / 2, areaCancas.Height / 2));
                                double angleN;
                                for (angleN = A0; angleN <= A1; angleN += width * 0.1)
                                {
                                    points.Add(GetAreaPoint(angleN, 0.8));
                                }

                                AddPath(area, points);
                            }
                            else
                            {
                                // Other sectors form a petal: an inner arc at radius 0.1 walked
                                // from A1 back to A0, then an outer edge walked forward in
                                // twentieths of the width.
                                double k;
                                for (double angleN = A1; angleN >= A0; angleN -= width * 0.1)
                                {
                                    points.Add(GetAreaPoint(angleN, 0.1));
                                }
                                // Squared distance from the centre angle to an edge; the outer
                                // radius runs from 0.4 at the edges up to 1 at the centre angle.
                                double dA = Math.Pow(Math.Abs(angle - A0), 2);
                                for (double angleN = A0; angleN <= A1; angleN += width * 0.05)
                                {
                                    double power = Math.Pow(angle - angleN, 2);
                                    // The reversed input range makes a smaller squared distance
                                    // give a larger radius. For angle 45 and width 30, dA is 225;
                                    // at 37.5 the power 56.25 maps to 0.4 + 0.75 × 0.6 = 0.85.
                                    k = Scale(power, dA, 0, 0.4, 1);

                                    points.Add(GetAreaPoint(angleN, k));
                                }

                                AddPath(area, points);
                            }
                            
                        }
                    }
                }
            }
            catch
            {
            }
        }
        private void AddPath(PolarPrpdArea area, List<Point> list)
        {
            Path path = new Path();
            // Half opacity lets overlapping areas show through each other; Tag records which area
            // the path draws.
            path.Opacity = 0.5;
            path.Tag = area;
            path.Fill = new SolidColorBrush(area.Color);
            path.Data = PointsToPath(list.ToArray());

            areaCancas.Children.Add(path);
        }
        private Point GetAreaPoint(double angle, double radius)
        {
            // Unit-circle position, with radius 1 at the rim, mapped from -1..1 onto a 0..1000
            // square. Angle 0 at radius 1 gives (500, 0), the top centre; angle 90 gives (1000,
            // 500).
            var pp = ToRectangular(radius, angle, 1, 1);

            double x = Scale(pp.X, -1, 1, 0, 1000);
            double y = Scale(pp.Y, -1, 1, 0, 1000);

            return new Point(x, y);
        }
        /// <summary>
        /// Преобразовать массив точек в путь
        /// </summary>
        /// <param name="points">Точки</param>
        /// <returns></returns>
        public static PathGeometry PointsToPath(Point[] points)
        {
            // Needs at least one point, since an empty array throws here; the first point starts
            // the figure and the figure closes back to it.
            Point _p0 = points[0];

            List<LineSegment> _lines = new List<LineSegment>();
            for (int i = 1; i < points.Length; i++)
            {
                _lines.Add(new LineSegment(points[i], true));
            }
            PathFigure pathFigure = new PathFigure(_p0, _lines, true);
            return new PathGeometry() { Figures = { pathFigure } };
        }
        #endregion Сектора

        #region Источник

        /// <summary>
        /// Источник ЧР
        /// </summary>
        public IPdDevice<IComplexPulse> ItemsSource
        {
            get { return (IPdDevice<IComplexPulse>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ItemsSource.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IPdDevice<IComplexPulse>), typeof(PRPD3PControl), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(ItemsSourceChanged)));

        static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PRPD3PControl vrc)
                vrc.ItemsSourceChanged();
        }

        /// <summary>
        /// Источник ЧР изменился
        /// </summary>
        internal void ItemsSourceChanged()
        {
            // A null source leaves the channel list and the drawn bitmap as they were.
            if (ItemsSource == null)
                return;

            // The check list is rebuilt only when the number of enabled channels changes, so a new
            // source with the same count keeps the existing entries and check states. On a rebuild
            // the first three enabled channels start checked.
            if (_channels.Count != ItemsSource.Where(c => c.IsEnabled).Count())
            {
                _channels.Clear();
                int count = 0;
                foreach (var item in ItemsSource.Where(c => c.IsEnabled))
                {
                    _channels.Add(new PolarChannel { Number = item.Number, IsChecked = count < 3 });
                    count++;
                }
            }

            // The lowest-numbered enabled channel decides the range mode for all channels.
            var firstChannel = ItemsSource.Where(c => c.IsEnabled).OrderBy(c => c.Number).FirstOrDefault();
            if (firstChannel != null)
            {
                // The range is set only when some enabled channel holds pulses; otherwise
                // _minValue and _maxValue, including any Zoom change, are kept.
                if (ItemsSource.Where(c => c.IsEnabled).SelectMany(i => i).Any())
                {
                    if (firstChannel.IsHF)
                    {
                        // HF: range from 0 to the largest absolute amplitude over every enabled
                        // channel, checked or not, in the same units as the raw-amplitude radius
                        // from GetPoints.
                        _maxValue = ItemsSource.Where(c => c.IsEnabled).SelectMany(i => i).Max(i => Math.Abs(i.ActualAmplitude));
                        _minValue = 0;

                    }
                    else
                    {
                        // Otherwise GetPoints normalises radii to 0..1, so the range is fixed at
                        // 0..1.
                        _maxValue = 1;
                        _minValue = 0;
                    }

                }
            }

            DrawPolar();
        }


        #endregion Источник

        #region OnRender


        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // The bitmap is sized from root at the first render only, at 96 dpi; later size
            // changes keep that first size.
            if (buffer == null)
            {
                buffer = new System.Windows.Media.Imaging.RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            }

            // Cleared here as well as in DrawPolar, so a frame that DrawPolar skips shows an empty
            // bitmap rather than old content.
            buffer.Clear();

            image.Source = buffer;

            DrawPolar();
        }


        #endregion OnRender

        #region DrawingVisual

        // Create a DrawingVisual that contains a rectangle.
        private System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
        #endregion DrawingVisual

        #region Методы работы с координатами
        /// <summary>
        /// Переводит углы в градусах в радианы
        /// </summary>
        /// <param name="angle">Угол</param>
        /// <returns></returns>
        private static double ConvertToRadians(double angle)
        {
            return (Math.PI / 180) * (angle);
        }

        /// <summary>
        /// Возвращает прямоугольные координаты
        /// </summary>
        /// <param name="r">Длина радиуса</param>
        /// <param name="a">Угол</param>
        /// <param name="amp">Амплитуда</param>
        /// <param name="phase">Фаза</param>
        /// <returns></returns>
        public static PointPolar ToRectangular(double r, double a, double amp, double phase)
        {
            // Angle a is in degrees from the top, turning clockwise on screen because y grows
            // downward; subtracting 90 puts a = 0 on the negative y axis. For r = 2 and a = 180
            // the result is (0, 2). amp and phase are only carried into the PointPolar.
            double y = 0;
            double x = r * Math.Cos(ConvertToRadians((a - 90) % 360));
            y = r * Math.Sin(ConvertToRadians((a - 90) % 360));
            return new PointPolar(x, y, r, amp, phase);
        }
        #endregion Методы работы с координатами

        #region IsFiltered
        /// <summary>
        /// Отфильтровано ли
        /// </summary>
        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                // Redraws only on an actual change of the flag.
                if (_isFiltered == value)
                    return;

                _isFiltered = value;

                DrawPolar();
            }
        }

        public bool IsNcScale
        {
            get => _isNcScale;
            set
            {
                // Same guard as IsFiltered: redraw only when the value changes.
                if (_isNcScale == value)
                    return;

                _isNcScale = value;

                DrawPolar(); 
            }
        }

        #endregion
        #region Полярная область отображения
        /// <summary>
        /// Отобразить полярнаю область
        /// </summary>
        private void DrawPolar()
        {
            try
            {
                // Drawing needs a visible control, a source and the bitmap from OnRender; without
                // them nothing changes, the labels included.
                if (!IsVisible)
                    return;

                if (ItemsSource == null)
                    return;

                if (buffer == null)
                    return;

                buffer.Clear();

                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    _bx = root.ActualWidth;
                    _by = root.ActualHeight;
                    if (ItemsSource != null)
                    {
                        SolidColorBrush bp;
                        double sx, sy;
                        // Square size in pixels from the mean of width and height: a 600×600 root
                        // gives 600 / 150 = 4.
                        double radius = (_bx + _by) / 2 / 100 / 1.5;

                        int px, py;
                        // Occupancy grid whose cells are three quarters of a square wide, 200×200
                        // cells for 600×600. Only the first point landing in a cell is drawn, so
                        // dense data does not repaint the same spot.
                        int pw = (int)(_bx / (radius * 0.75)), ph = (int)(_by / (radius * 0.75));
                        bool[,] aa = new bool[pw, ph];
                        // The plot is symmetric about the centre, so both axes span
                        // -_maxValue..+_maxValue.
                        double minv = -_maxValue, maxv = _maxValue;
                        // Area totals are zeroed, then summed afresh below: each point adds its
                        // absolute amplitude to every area whose IsFits accepts its phase.
                        if (Areas != null)
                            foreach (var areaItem in Areas)
                                areaItem.Count = 0;
                        foreach (var item in GetPoints())
                        {
                            // Scale clamps, so points beyond the range fall into the edge cells
                            // instead of outside the array.
                            px = (int)Scale(item.X, minv, maxv, 0, pw - 1);
                            py = (int)Scale(item.Y, minv, maxv, 0, ph - 1);
                            foreach (var areaItem in Areas)
                            {
                                if (areaItem.IsFits(item.Phase))
                                {
                                    areaItem.Count += Math.Abs(item.Amp);
                                }
                            }
                            if (!aa[px, py])
                            {
                                aa[px, py] = true;

                                // Positive amplitudes draw red; zero and negative ones draw blue.
                                bp = (item.Amp > 0) ? Brushes.Red : Brushes.Blue;
                                sx = Scale(item.X, minv, maxv, 0, _bx);
                                sy = Scale(item.Y, minv, maxv, 0, _by);
                                // Points beyond the range are clamped by Scale to exactly 0 or the
                                // full size and are skipped here, although their grid cell is
                                // already marked.
                                if (sx >= _bx || sy >= _by || sx == 0 || sy == 0)
                                    continue;

                                dc.DrawRectangle(bp, null, new Rect(sx - radius / 2, sy - radius / 2, radius, radius));

                            }
                        }
                    }
                }

                // Refresh the contents of the render target bitmap.
                buffer.Render(drawingVisual);

                // Labels are updated after the enumeration because GetPoints has just set
                // _firstChannel.
                ResetBlocks();

            }
            catch
            {
            }
        }
        private double GetChannelPhaseShift(ChannelPhase chPhase)
        {
            // Phase rotation per channel: 0, 120 and 240 for A, B and C, and the midway angles 60,
            // 180 and 300 for the AB, BC and CA pairs; any other value gets 0.
            double dRet = 0;
            switch (chPhase)
            {
                case ChannelPhase.ChanA:
                    dRet = 0;
                    break;
                case ChannelPhase.ChanB:
                    dRet = 120;
                    break;
                case ChannelPhase.ChanC:
                    dRet = 240;
                    break;
                case ChannelPhase.ChanAb:
                    dRet = 60;
                    break;
                case ChannelPhase.ChanBc:
                    dRet = 180;
                    break;
                case ChannelPhase.ChanCa:
                    dRet = 300;
                    break;
                default:
                    dRet = 0;
                    break;
            }
            return dRet;
        }
        public IEnumerable<PointPolar> GetPoints()
        {
            // As a lazy iterator this reset runs when enumeration starts, not at the call.
            // _firstChannel then becomes the first checked channel in source order, which may
            // differ from the lowest-numbered one used by ItemsSourceChanged.
            _firstChannel = null;
            foreach (IPdChannel<IComplexPulse> item in ItemsSource)
            {
                // A channel contributes only if the check-list entry with its number is checked.
                if (_channels.Any(i => i.IsChecked && i.Number == item.Number))
                {
                    if (_firstChannel == null)
                        _firstChannel = item;

                    double shift = GetChannelPhaseShift(item.ChannelPhase);
                    IEnumerable<IComplexPulse> complexPulses;
                    // Filtered mode keeps the pulses ComplexPulseTools.CanUsePulse accepts;
                    // otherwise every pulse not marked FilterState.Disabled is used.
                    if (_isFiltered)
                        complexPulses = item.Where(p => ComplexPulseTools.CanUsePulse(p));
                    else
                        complexPulses = item.Where(p => p.FilterState != FilterState.Disabled);
                    if (item.IsHF)
                    {
                        foreach (IComplexPulse pulse in complexPulses)
                        {
                            // Angle is pulse phase plus channel shift, wrapped: phase 300 on a B
                            // channel gives 420 % 360 = 60.
                            double val = (pulse.Phase + shift) % 360;

                            // HF pulses use the absolute amplitude as the radius, in the units of
                            // _maxValue.
                            yield return ToRectangular(
                                Math.Abs(pulse.ActualAmplitude),
                                val,
                                pulse.ActualAmplitude,
                                phase: val);
                        }
                    }
                    else
                    {
                        foreach (IComplexPulse pulse in complexPulses)
                        {
                            double val = (pulse.Phase + shift) % 360;
                            // Other pulses pass their amplitude through DoubleTools.Scale with
                            // ScaleBase..0 and 0..1, matching the fixed 0..1 range set in
                            // ItemsSourceChanged.
                            yield return ToRectangular(
                                DoubleTools.Scale(pulse.ActualAmplitude, item.ScaleBase, 0, 0, 1),
                                                val,
                                 pulse.ActualAmplitude,
                                 phase: val);
                        }
                    }
                }
            }
        }


        #endregion Полярная область отображения

        #region Обработчики событий

        /// <summary>
        /// Событие поворта колесика мыши над элементом
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Zoom(e.Delta);

            // Marking the event handled keeps the wheel from also scrolling an enclosing element.
            e.Handled = true;
        }
        private void Zoom(double delta)
        {
            try
            {
                if (ItemsSource != null)
                {
                    double range = 1;

                    // The step is 10% of the range. A negative delta widens the range by one step
                    // and a positive one narrows it by 1.5 steps, so 0..10 becomes 0..11 or
                    // 0..8.5. With _minValue 0, each narrowing multiplies the maximum by 0.85, so
                    // it stays positive.
                    range = Math.Abs(_maxValue - _minValue) * 0.1;
                    range = (delta < 0) ? range : range * -1.5;

                    // Only the maximum moves; the next ItemsSourceChanged that finds pulses
                    // replaces it.
                    _maxValue += range;

                    DrawPolar();
                }
            }
            catch
            {
            }
        }
        #endregion Обработчики событий

        #region События
        private void root_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion

        private void channel_Checked(object sender, RoutedEventArgs e)
        {
            // Checking a channel changes which pulses GetPoints yields, so a redraw is enough.
            DrawPolar();
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        private void area_Checked(object sender, RoutedEventArgs e)
        {
            // Enabling or disabling an area rebuilds the overlay.
            AreasChanged();
        }
    }

}
