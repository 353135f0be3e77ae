/*
 * Shows one thermal-camera frame for a device and time as an OxyPlot heat map, and exposes
 * per-zone readings for data binding. The constructor loads the raw record and unpacks its struct
 * into three shared fields: a rotated temperature matrix, a zone map and a per-zone maximum table.
 * CreatPlotModel then turns those fields into the plot, the hottest-point markers and the zone
 * status values. Zone visibility setters rebuild only the translucent zone rectangles, Shift moves
 * to a neighbouring record time and repeats the load and build, and SaveToDisk writes the matrix
 * to a workbook. The data must be loaded before the plot is built, because the build reads the
 * fields directly.
 */
using JalvaRel.Data;
using JalvaRel.Data.Standard.IRT;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using ClosedXML.Excel;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace JalvaRel.Server.Diagnostic.Tools.nsIRTWindowViewModel
{
    public class IRTWindowViewModel : IRTWindowViewModelBase
    {
        public IRTWindowViewModel() { }

        /// <summary>
        /// Order matters here. Context must be set before SetTitle and Load read it. Load finishes
        /// before CreatPlotModel runs because LoadAsync contains no await, so its body runs to the
        /// end synchronously inside the call.
        /// </summary>
        public IRTWindowViewModel(SignalBrowserContext context)
        {
            Context = context;
            SetTitle();

            Load();
            CreatPlotModel();
        }

        private void SetTitle() { Title = $"{Context.DeviceName}: {Resources.Thermogram} - {Context.Time}"; }

        /// <summary>
        /// Async void lets the constructor start the load without awaiting it; any exception that
        /// escapes LoadAsync is shown in a message box.
        /// </summary>
        private async void Load()
        {
            try
            {
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Fills _IRT_FILE_header, _IRT_matrix_data, _IRT_Zones and _IRT_TmaxZone in that order. If
        /// the record has no item of type zero, or any step throws, the exception is swallowed and
        /// the fields keep what they held before, so after a Shift the previous frame can remain.
        /// IsBusy is cleared in finally in every case.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                IsBusy = true;

                //Данные IRT
                byte[] data = DataSourceAdapter.Current.GetRawDataItem(Context.DeviceId, Context.Time, true, RawDataMode.File).Where(b => b.Type == 0x00).Select(b => b.Data).FirstOrDefault();

                // Only the first raw item whose Type is zero is used; null means the record has
                // none, and nothing is loaded.
                if (data != null)
                {
                    using (var stream = new MemoryStream(data))
                    {
                        // The struct carries the matrix and the zone row masks as well as the
                        // header, so reading its marshalled size yields the whole frame; any bytes
                        // past that are ignored.
                        byte[] ch = new byte[Marshal.SizeOf(typeof(T_IRT_FILE))];
                        stream.Read(ch, 0, ch.Length);

                        T_IRT_FILE _IRT_FILE = ch.Deserialize<T_IRT_FILE>();
                        _IRT_FILE_header = _IRT_FILE;

                        // Indexed [x, y] with W columns and H rows, which is the layout
                        // HeatMapSeries takes for its Data.
                        double[,] inputMatrix = new double[_IRT_FILE.HDR.W, _IRT_FILE.HDR.H];

                        for (int y = 0; y < _IRT_FILE.HDR.H; y++)
                        {
                            for (int x = 0; x < _IRT_FILE.HDR.W; x++)
                            {
                                // Raw MATRIX is row-major with index x + y*W, and each value goes
                                // to the mirrored position on both axes, a 180-degree turn. With W
                                // = 4 and H = 3, raw x = 0, y = 0 lands at [3, 2], and raw x = 3,
                                // y = 2 lands at [0, 0].
                                int xx = _IRT_FILE.HDR.W - 1 - x;
                                int yy = _IRT_FILE.HDR.H - 1 - y;

                                inputMatrix[xx, yy] = _IRT_FILE.MATRIX[x + y * _IRT_FILE.HDR.W];
                            }
                        }
                        _IRT_matrix_data = inputMatrix;

                        int[,] zones = new int[_IRT_FILE.HDR.W, _IRT_FILE.HDR.H];

                        for (int y = 0; y < _IRT_FILE.HDR.H; y++)
                        {
                            for (int x = 0; x < _IRT_FILE.HDR.W; x++)
                            {
                                // Each ROW[y] packs 2 bits per column, giving zone 0..3 for that
                                // pixel. Column x uses bits 2x and 2x+1, so x = 3 reads (ROW[y] >>
                                // 6) & 3. Rows and columns are both flipped here, which matches
                                // the 180-degree turn of the temperatures.
                                zones[_IRT_FILE.HDR.W - 1 - x, _IRT_FILE.HDR.H - 1 - y] = (int)((_IRT_FILE.HDR.ROW[y] >> (x * 2)) & 3);
                            }
                        }
                        _IRT_Zones = zones;

                        // One row per zone 0..3, holding x, y and the maximum temperature. The
                        // -10000 start is a sentinel that any real reading beats; CreatPlotModel
                        // treats a maximum still at or below -1000 as a zone with no pixels.
                        double[,] TmaxZone = new double[4, 3] { { 0, 0, -10000 }, { 0, 0, -10000 }, { 0, 0, -10000 }, { 0, 0, -10000 } };
                        for (int y = 0; y < _IRT_FILE.HDR.H; y++)
                        {
                            for (int x = 0; x < _IRT_FILE.HDR.W; x++)
                            {
                                // Scans the already flipped matrix, so the stored x and y are
                                // display coordinates. The strict comparison keeps the first pixel
                                // in scan order (row by row, then column) when two pixels tie.
                                if (inputMatrix[x, y] > TmaxZone[zones[x, y], 2])
                                {
                                    TmaxZone[zones[x, y], 2] = inputMatrix[x, y];
                                    TmaxZone[zones[x, y], 0] = x;
                                    TmaxZone[zones[x, y], 1] = y;
                                }
                            }
                        }
                        _IRT_TmaxZone = TmaxZone;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Title and IrtPlotModel raise PropertyChanged only when the value actually changes.
        /// </summary>
        public string Title { get => _title; set { if (_title != value) { _title = value; OnPropertyChanged(nameof(Title)); } } }
        public SignalBrowserContext Context { get; }
        public PlotModel IrtPlotModel { get => _irtPlotModel; set { if (_irtPlotModel != value) { _irtPlotModel = value; OnPropertyChanged(nameof(IrtPlotModel)); } } }


        /// <summary>
        /// True for the whole of Shift and cleared in its finally block; it raises no change
        /// notification.
        /// </summary>
        public bool IsShifting { get; set; }
        #region Scale Color Map
        private PlotModel _scaleColorPlotModel { get; set; } = null;
        public PlotModel ScaleColorPlotModel
        {
            get => _scaleColorPlotModel;
            set
            {
                if (_scaleColorPlotModel != value) { _scaleColorPlotModel = value; }
                OnPropertyChanged(nameof(ScaleColorPlotModel));
            }
        }

        /// <summary>
        /// Unlike Title, these setters and the zone setters below raise PropertyChanged on every
        /// assignment, even an equal one.
        /// </summary>
        public int ScaleColorMin { get => _scaleColorMin; set { if (_scaleColorMin != value) { _scaleColorMin = value; } OnPropertyChanged(nameof(ScaleColorMin)); } }
        public int ScaleColorMax { get => _scaleColorMax; set { if (_scaleColorMax != value) { _scaleColorMax = value; } OnPropertyChanged(nameof(ScaleColorMax)); } }
        #endregion
        #region zones/alarms
        /// <summary>
        /// Each visibility setter rebuilds the zone rectangles at once through View_Zones_Update,
        /// which reads IrtPlotModel, so the plot must already exist.
        /// </summary>
        public bool Zone1_Visible { get => _zone1_Visible; set { if (_zone1_Visible != value) { _zone1_Visible = value; } OnPropertyChanged(nameof(Zone1_Visible)); View_Zones_Update(); } }
        public bool Zone2_Visible { get => _zone2_Visible; set { if (_zone2_Visible != value) { _zone2_Visible = value; } OnPropertyChanged(nameof(Zone2_Visible)); View_Zones_Update(); } }
        public bool Zone3_Visible { get => _zone3_Visible; set { if (_zone3_Visible != value) { _zone3_Visible = value; } OnPropertyChanged(nameof(Zone3_Visible)); View_Zones_Update(); } }
        /// <summary>
        /// Setting ZoneAll_Visible first copies the value to the three zone flags through their
        /// setters, each of which rebuilds the rectangles, and then rebuilds once more: four
        /// rebuilds per change.
        /// </summary>
        public bool ZoneAll_Visible { get => _zoneAll_Visible; set { if (_zoneAll_Visible != value) { _zoneAll_Visible = value; } OnPropertyChanged(nameof(ZoneAll_Visible)); Set_view_zones(value); View_Zones_Update(); } }

        /// <summary>
        /// Filled by CreatPlotModel from column 2 of _IRT_TmaxZone. It is not reset for a zone that
        /// has no pixels, so such a zone keeps its earlier value.
        /// </summary>
        public double Zone0_Tmax { get => _zone0_Tmax; set { if (_zone0_Tmax != value) { _zone0_Tmax = value; } OnPropertyChanged(nameof(Zone0_Tmax)); } }
        public double Zone1_Tmax { get => _zone1_Tmax; set { if (_zone1_Tmax != value) { _zone1_Tmax = value; } OnPropertyChanged(nameof(Zone1_Tmax)); } }
        public double Zone2_Tmax { get => _zone2_Tmax; set { if (_zone2_Tmax != value) { _zone2_Tmax = value; } OnPropertyChanged(nameof(Zone2_Tmax)); } }
        public double Zone3_Tmax { get => _zone3_Tmax; set { if (_zone3_Tmax != value) { _zone3_Tmax = value; } OnPropertyChanged(nameof(Zone3_Tmax)); } }

        /// <summary>
        /// True when the zone has at least one pixel in the current frame.
        /// </summary>
        public bool Zone0_Enable { get => _zone0_Enable; set { if (_zone0_Enable != value) { _zone0_Enable = value; } OnPropertyChanged(nameof(Zone0_Enable)); } }
        public bool Zone1_Enable { get => _zone1_Enable; set { if (_zone1_Enable != value) { _zone1_Enable = value; } OnPropertyChanged(nameof(Zone1_Enable)); } }
        public bool Zone2_Enable { get => _zone2_Enable; set { if (_zone2_Enable != value) { _zone2_Enable = value; } OnPropertyChanged(nameof(Zone2_Enable)); } }
        public bool Zone3_Enable { get => _zone3_Enable; set { if (_zone3_Enable != value) { _zone3_Enable = value; } OnPropertyChanged(nameof(Zone3_Enable)); } }
        public bool ZoneAll_Enable { get => _zoneAll_Enable; set { if (_zoneAll_Enable != value) { _zoneAll_Enable = value; } OnPropertyChanged(nameof(ZoneAll_Enable)); } }

        /// <summary>
        /// Status values: -1 means the header does not enable the alarm, 0 means enabled and within
        /// limits, 1 means above the warning threshold, 2 means above the alarm threshold.
        /// </summary>
        public int Zone0_Status { get => _zone0_Status; set { if (_zone0_Status != value) { _zone0_Status = value; } OnPropertyChanged(nameof(Zone0_Status)); } }
        public int Zone1_Status { get => _zone1_Status; set { if (_zone1_Status != value) { _zone1_Status = value; } OnPropertyChanged(nameof(Zone1_Status)); } }
        public int Zone2_Status { get => _zone2_Status; set { if (_zone2_Status != value) { _zone2_Status = value; } OnPropertyChanged(nameof(Zone2_Status)); } }
        public int Zone3_Status { get => _zone3_Status; set { if (_zone3_Status != value) { _zone3_Status = value; } OnPropertyChanged(nameof(Zone3_Status)); } }

        #endregion
        #region
        /// <summary>
        /// Builds a new PlotModel from the loaded fields and assigns it only at the end. Any
        /// exception, such as fields still null because nothing loaded, is swallowed, and the
        /// previous IrtPlotModel stays.
        /// </summary>
        private void CreatPlotModel()
        {
            try
            {
                PlotModel pmodel = new PlotModel()
                {
                    Background = OxyColors.Silver,
                    PlotAreaBackground = OxyColors.Gray,
                    PlotMargins = new OxyThickness(5, 5, 80, 5),
                };
                LinearAxis x_Axis = new LinearAxis()
                {
                    Position = AxisPosition.Left,
                    StringFormat = "0.000",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                    MaximumPadding = 0,
                    MinimumPadding = 0,
                    IsAxisVisible = false,
                };
                pmodel.Axes.Add(x_Axis);

                LinearAxis y_Axis = new LinearAxis()
                {
                    Position = AxisPosition.Bottom,
                    StringFormat = "0.000",
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Dot,
                    MaximumPadding = 0,
                    MinimumPadding = 0,
                    IsAxisVisible = false,
                };
                pmodel.Axes.Add(y_Axis);

                // No Minimum or Maximum is set, so the colour range follows the temperatures of
                // the frame.
                LinearColorAxis z_Axis = new LinearColorAxis()
                {
                    Palette = OxyPalettes.Inferno(500),
                    Position = AxisPosition.Right,
                    TickStyle = TickStyle.Outside,
                    Title = "T°С",
                    MinorTicklineColor = OxyColors.Aqua,
                    TicklineColor = OxyColors.Aqua,
                    MinorTickSize = 10,
                    MajorTickSize = 20,
                };
                pmodel.Axes.Add(z_Axis);

                ElementCollection<Series> series = pmodel.Series;

                // Center coordinates with X0 = 0 and X1 = W - 1 put each cell centred on its
                // integer index. The max markers and zone rectangles rely on this.
                HeatMapSeries hms = new HeatMapSeries()
                {
                    RenderMethod = HeatMapRenderMethod.Bitmap,
                    Data = _IRT_matrix_data,
                    CoordinateDefinition = HeatMapCoordinateDefinition.Center,
                    X0 = 0,
                    X1 = _IRT_FILE_header.HDR.W - 1,
                    Y0 = 0,
                    Y1 = _IRT_FILE_header.HDR.H - 1,
                    TrackerFormatString = "{5}: {6:0.0}",
                    Interpolate = true
                };

                series.Add(hms);

                // The four blocks that follow are the same apart from the zone index.
                if(_IRT_TmaxZone[0, 2] > -1000)
                {
                    pmodel.Annotations.Add(new PointAnnotation()
                    {
                        X = _IRT_TmaxZone[0, 0],
                        Y = _IRT_TmaxZone[0, 1],
                        Text = $"   0\n{_IRT_TmaxZone[0, 2]:0.0}°",
                        TextColor = OxyColors.Aqua,
                    });

                    Zone0_Tmax = _IRT_TmaxZone[0, 2]; Zone0_Enable = true; 

                    // The enable flag only picks the base value. The thresholds are checked
                    // afterwards and override it even when the alarm is disabled. With Warning 60
                    // and Alarm 80, a Tmax of 65 ends at 1 and 85 ends at 2. The comparisons are
                    // strict, so a Tmax of exactly 60 stays at the base value.
                    if(_IRT_FILE_header.HDR.Enables.TZone_Alarm_0()) {Zone0_Status = 0;} else {Zone0_Status = -1;}
                    if (Zone0_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Warning[0]) { Zone0_Status = 1; }
                    if (Zone0_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Alarm[0])   { Zone0_Status = 2; }
                }
                else { Zone0_Enable = false; }

                if (_IRT_TmaxZone[1, 2] > -1000)
                {
                    pmodel.Annotations.Add(new PointAnnotation()
                    {
                        X = _IRT_TmaxZone[1, 0],
                        Y = _IRT_TmaxZone[1, 1],
                        Text = $"   1\n{_IRT_TmaxZone[1, 2]:0.0}°",
                        TextColor = OxyColors.Aqua,
                    });

                    Zone1_Tmax = _IRT_TmaxZone[1, 2]; Zone1_Enable = true;

                    if (_IRT_FILE_header.HDR.Enables.TZone_Alarm_1()) { Zone1_Status = 0; } else { Zone1_Status = -1; }
                    if (Zone1_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Warning[1]) { Zone1_Status = 1; }
                    if (Zone1_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Alarm[1]) { Zone1_Status = 2; }
                }
                else { Zone1_Enable = false; }

                if (_IRT_TmaxZone[2, 2] > -1000)
                {
                    pmodel.Annotations.Add(new PointAnnotation()
                    {
                        X = _IRT_TmaxZone[2, 0],
                        Y = _IRT_TmaxZone[2, 1],
                        Text = $"   2\n{_IRT_TmaxZone[2, 2]:0.0}°",
                        TextColor = OxyColors.Aqua,
                    });

                    Zone2_Tmax = _IRT_TmaxZone[2, 2]; Zone2_Enable = true;

                    if (_IRT_FILE_header.HDR.Enables.TZone_Alarm_2()) { Zone2_Status = 0; } else { Zone2_Status = -1; }
                    if (Zone2_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Warning[2]) { Zone2_Status = 1; }
                    if (Zone2_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Alarm[2]) { Zone2_Status = 2; }
                }
                else { Zone2_Enable = false; }

                if (_IRT_TmaxZone[3, 2] > -1000)
                {
                    pmodel.Annotations.Add(new PointAnnotation()
                    {
                        X = _IRT_TmaxZone[3, 0],
                        Y = _IRT_TmaxZone[3, 1],
                        Text = $"   3\n{_IRT_TmaxZone[3, 2]:0.0}°",
                        TextColor = OxyColors.Aqua,
                    });

                    Zone3_Tmax = _IRT_TmaxZone[3, 2]; Zone3_Enable = true;

                    if (_IRT_FILE_header.HDR.Enables.TZone_Alarm_3()) { Zone3_Status = 0; } else { Zone3_Status = -1; }
                    if (Zone3_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Warning[3]) { Zone3_Status = 1; }
                    if (Zone3_Tmax > _IRT_FILE_header.HDR.TEMPERATURE.Alarm[3]) { Zone3_Status = 2; }
                }
                else { Zone3_Enable = false; }

                // Zone 0 is left out, so the all-zones control is enabled only when one of zones 1
                // to 3 has pixels.
                if (Zone1_Enable || Zone2_Enable || Zone3_Enable) 
                { 
                    ZoneAll_Enable = true; 
                }
                else
                {
                    ZoneAll_Enable = false;
                }
                
                // Rectangles go in after the max markers. View_Zones_Update later removes only
                // RectangleAnnotation items, so the markers survive a rebuild.
                AddZonesAnnotation(pmodel);
                IrtPlotModel = pmodel;
            }
            catch
            {

            }
            
        }

        /// <summary>
        /// Adds one translucent square for each pixel of zones 1 to 3 whose visibility flag is set;
        /// zone 0 pixels are never drawn. Each square spans its index ± 0.5 to cover the cell
        /// centred there, so column 2 spans 1.5 to 2.5.
        /// </summary>
        private void AddZonesAnnotation(PlotModel pmodel)
        {
            for (int iw = 0; iw < _IRT_Zones.GetLength(1); iw++)// по строкам
            {
                for (int jw = 0; jw < _IRT_Zones.GetLength(0); jw++)
                {
                    //либо 0(зона отсутсвует) либо 1 или 2 или 3
                    if (_IRT_Zones[jw, iw] > 0) 
                    {
                        if (_IRT_Zones[jw, iw] == 1 && !Zone1_Visible) { continue; }
                        if (_IRT_Zones[jw, iw] == 2 && !Zone2_Visible) { continue; }
                        if (_IRT_Zones[jw, iw] == 3 && !Zone3_Visible) { continue; }

                        // Zone 1 is yellow, zone 2 lime and zone 3 red. An alpha of 100 out of 255
                        // keeps the temperatures visible beneath.
                        var colorZone = OxyColors.Yellow;
                        switch (_IRT_Zones[jw, iw])
                        {
                            case 2:
                                colorZone = OxyColors.Lime;
                                break;
                            case 3:
                                colorZone = OxyColors.Red;
                                break;
                            default: break;
                        }

                        pmodel.Annotations.Add(new OxyPlot.Annotations.RectangleAnnotation()
                        {
                            MinimumX = jw - 0.5,
                            MaximumX = jw + 1 - 0.5,
                            MinimumY = iw - 0.5,
                            MaximumY = iw + 1 - 0.5,
                            Fill = OxyColor.FromAColor(100, colorZone),
                            Stroke = OxyColors.Gray,
                            StrokeThickness = 1,
                        });
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// GetTime runs on the thread pool, and a null result means there is no record in that
        /// direction, so nothing changes. Context.Time is updated before LoadAsync because the load
        /// reads it; then the plot is rebuilt and the title refreshed. Errors are shown in a
        /// message box, and IsShifting is cleared in every case.
        /// </summary>
        public async Task Shift(bool right, bool add)
        {
            try
            {
                IsShifting = true;
                var args = new PdBrowser.ShiftArgs { Right = right, Add = add };
                var dt = await Task.Run(() => PdBrowser.GetTime(args, Context.DeviceId, Context.Time));
                if (!dt.HasValue) { return; }
                Context.Time = dt.Value;
                await LoadAsync();
                CreatPlotModel();
                SetTitle();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsShifting = false; }
        }

        #region Zones
        /// <summary>
        /// Removes the rectangles one at a time, with a fresh query on each pass, so the collection
        /// is never changed while it is being enumerated. It then re-adds them for the current
        /// flags. InvalidatePlot(false) redraws without updating the series data again.
        /// </summary>
        public void View_Zones_Update()
        {
            while (true)
            {
                var ann = IrtPlotModel.Annotations.Where(p => p is RectangleAnnotation).FirstOrDefault();
                if (ann == null) break;
                IrtPlotModel.Annotations.Remove(ann);
            }
            AddZonesAnnotation(IrtPlotModel);
            IrtPlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Called from ZoneAll_Visible. Each of the three assignments triggers its own rebuild.
        /// </summary>
        public void Set_view_zones(bool view_zones)
        {
            bool vz = view_zones;
            Zone3_Visible = vz;
            Zone2_Visible = vz;
            Zone1_Visible = vz;
        }
        #endregion
        public void SaveToDisk()
        {
            try
            {
                // The default file name is the record time to the second, joined with dashes so it
                // is valid in a path.
                var sfd = new SaveFileDialog { FileName = Context.Time.ToString("yyyy-MM-dd-HH-mm-ss") + ".xlsx", DefaultExt = ".xlsx", Filter = "XLSX (.xlsx)|*.xlsx" };
                if (sfd.ShowDialog() == true)
                {
                    using (XLWorkbook wb = new XLWorkbook())
                    {
                        var sheet = wb.Worksheets.Add(Resources.Thermogram + ",°C");
                        // Sheet rows follow the matrix y index and columns follow x, both 1-based,
                        // so the sheet holds the flipped orientation used for display. Any
                        // failure, including a file already open elsewhere, is shown to the user.
                        for (int jw = 0; jw < _IRT_matrix_data.GetLength(1); jw++)// по строкам
                        {
                            for (int iw = 0; iw < _IRT_matrix_data.GetLength(0); iw++)
                            {
                                sheet.Cell(jw + 1, iw + 1).Value = _IRT_matrix_data[iw, jw];
                            }
                        }
                        wb.SaveAs(sfd.FileName);
                    }
                }
            }
            catch(Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// The colour scale bounds start at 0 and 100.
        /// </summary>
        private int _scaleColorMax = 100;
        private int _scaleColorMin;
        /// <summary>
        /// Zone rectangles are hidden until a visibility flag is turned on, so a new window shows
        /// only the heat map and the max markers.
        /// </summary>
        private bool _zone1_Visible = false;
        private bool _zone2_Visible = false;
        private bool _zone3_Visible = false;
        private bool _zoneAll_Visible = false;


        private string _title;
        PlotModel _irtPlotModel;

        /// <summary>
        /// The whole decoded struct of the current frame, kept for its width, height, alarm enables
        /// and thresholds.
        /// </summary>
        T_IRT_FILE _IRT_FILE_header;
        private double[,] _IRT_matrix_data;
        /// <summary>
        /// Zone number 0..3 for each pixel, indexed [x, y] and flipped like the matrix.
        /// </summary>
        private int[,] _IRT_Zones;
        /// <summary>
        /// A 4 by 3 table in which the row is the zone and the columns are x, y and the maximum
        /// temperature.
        /// </summary>
        private double[,] _IRT_TmaxZone;

        private double _zone0_Tmax;
        private double _zone1_Tmax;
        private double _zone2_Tmax;
        private double _zone3_Tmax;

        private bool _zone0_Enable;
        private bool _zone1_Enable;
        private bool _zone2_Enable;
        private bool _zone3_Enable;
        private bool _zoneAll_Enable;

        private int _zone0_Status;
        private int _zone1_Status;
        private int _zone2_Status;
        private int _zone3_Status;
    }
}
