/*
 * Shows a pulse spectrum in a window with two OxyPlot charts: an FFT line chart and a CWT heat
 * map. The window creates PulseSpectrumWindowViewModel and gives it the SpectrumModel. It can also
 * follow a property on a source object: when that property changes, ModelSelector builds a new
 * model from the sender. Each time Model is set, Calculate runs. It first fetches the FFT spectrum
 * and plots it, then fetches the CWT and plots it. At the same time it copies the CWT frequency
 * range into FreqAxis and into the window's FreqConverter resource, so the axis labels and any
 * bound labels use the same scale.
 */
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;

    /// <summary>
    /// Логика взаимодействия для PulseSpectrumWindow.xaml
    /// </summary>
    public partial class PulseSpectrumWindow : Window
    {
        public PulseSpectrumWindow(SpectrumModel model, INotifyPropertyChanged updatebleSource = null, string propertyName = null, Func<object, SpectrumModel> modelSelector = null)
        {
            InitializeComponent();
            plot.SetCustomController();
            plotCwt.SetCustomController();
            // The Model initializer runs the setter, so the first calculation starts here.
            DataContext = ViewModel = new PulseSpectrumWindowViewModel { Model = model };
            // CalculateCWT writes Dt, FMin, FMax and MaxIndex into this converter, so bindings
            // that use the FreqConverter resource label values on the same scale as FreqAxis.
            ViewModel.Converter = this.Resources["FreqConverter"] as FreqConverter;

            UpdatebleSource = updatebleSource;
            PropertyName = propertyName;
            ModelSelector = modelSelector;
            if (UpdatebleSource != null)
            {
                // The source keeps a reference to this window through the handler until OnClosed
                // removes it.
                UpdatebleSource.PropertyChanged += UpdatebleSource_PropertyChanged;
            }
        }

        private void UpdatebleSource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName)
            {
                // If no selector was given, Model becomes null, and Calculate then skips all
                // plotting.
                ViewModel.Model = (ModelSelector?.Invoke(sender));
            }
        }

        public INotifyPropertyChanged UpdatebleSource { get; private set; }

        public string PropertyName { get; private set; }

        public Func<object, SpectrumModel> ModelSelector {get; private set; }

        internal PulseSpectrumWindowViewModel ViewModel { get; }

        protected override void OnClosed(EventArgs e)
        {
            if (UpdatebleSource != null)
            {
                // Removing the handler stops later source changes from reaching a closed window.
                // It also frees the window for collection while the source is still alive.
                UpdatebleSource.PropertyChanged -= UpdatebleSource_PropertyChanged;
            }
            UpdatebleSource = null;
            ModelSelector = null;
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// Holds both plot models and recalculates them each time Model is set. The FFT chart and the
    /// CWT chart are built once in the constructor and are reused: later calculations only replace
    /// their series data.
    /// </summary>
    class PulseSpectrumWindowViewModel : BaseViewModel
    {
        PlotModel _plotModelCwt;
        SpectrumModel _model;
        const int MULTIPY = 1;
        string _maxFFT;
        string _maxCWT;
        

        public PulseSpectrumWindowViewModel()
        {
            GetFFTPlot();
            GetCWTPlot();
        }

        void GetFFTPlot()
        {
            PlotModel = new PlotModel()
            {
                PlotAreaBackground = OxyColors.White,
                Background = OxyColors.Transparent
            };
            PlotModel.Legends.Add(new OxyPlot.Legends.Legend() { LegendPosition = OxyPlot.Legends.LegendPosition.TopRight });

            // Не убирать
            YAxis = new LinearAxis()
            {
                TickStyle = TickStyle.Inside,
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211)
            };
            PlotModel.Axes.Add(YAxis);
            PlotModel.Axes.Add(new LinearAxis()
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                Title = $"{Properties.Resources.MHZFreq}",
                TickStyle = TickStyle.Inside
            });

            // Decimate thins the line when there are more points than horizontal pixels.
            Line = new LineSeries()
            {
                Color = OxyColors.Blue,
                Decimator = Decimator.Decimate
            };
            PlotModel.Series.Add(Line);
        }

        public FreqAxis FreqAxis { get; private set; }

        /// <summary>
        /// The CWT chart uses FreqAxis on the left, time on the bottom, and a hidden 256-colour Jet
        /// colour axis that the heat map series uses.
        /// </summary>
        void GetCWTPlot()
        {
            var model = new PlotModel()
            {
                PlotAreaBackground = OxyColors.White,
                Background = OxyColors.Transparent
            };
            model.Legends.Add(new OxyPlot.Legends.Legend() { LegendPosition = OxyPlot.Legends.LegendPosition.TopRight});

            FreqAxis = new FreqAxis()
            {
                Title = $"{Properties.Resources.MHZFreq}",
                Position = AxisPosition.Left,
                TickStyle = TickStyle.Inside
            };
            model.Axes.Add(FreqAxis);
            model.Axes.Add(new LinearAxis()
            {
                Title = $"{Properties.Resources.Ns}",
                Position = AxisPosition.Bottom,
                TickStyle = TickStyle.Inside
            });
            var cax = new LinearColorAxis()
            {
                Key = "hm",
                Position = AxisPosition.None,
                Palette = OxyPalettes.Jet(256)
            };
            // The plot area takes the palette's lowest colour, so the area outside the heat map
            // data looks like zero intensity.
            model.PlotAreaBackground = cax.Palette.Colors[0];
            model.Axes.Add(cax);
            PlotModelCwt = model;
        }

        public PlotModel PlotModel { get; private set; }

        public PlotModel PlotModelCwt { get => _plotModelCwt;
            set
            { _plotModelCwt = value;
            OnPropertyChanged(nameof(PlotModelCwt));
            }
        }

        public LinearAxis YAxis { get; private set; }

        public LineSeries Line { get; private set; }

        public SpectrumModel Model { get => _model; 
            set { _model = value;
                OnPropertyChanged(nameof(Model));
                Calculate();
            } }

        bool IsCalculating { get; set; }

        public string MaxFFT { get => _maxFFT;
            set { _maxFFT = value;
            OnPropertyChanged(nameof(MaxFFT));
            }
        }

        public string MaxCWT { get => _maxCWT;
            set { _maxCWT = value;
            OnPropertyChanged(nameof(MaxCWT));
            }
        }
        /// <summary>
        /// Reads Model once at the start, so a Model that changes during the await does not mix two
        /// models in one result.
        /// </summary>
        async Task CalculateCWT()
        {
            var model = Model;
            var result = await PulseSpecrumTools.Current.GetCWTAsync(model);
            FreqAxis.Dt = model.Dt;
            FreqAxis.FMin = result.FMin;
            FreqAxis.FMax = result.FMax;
            // Matrix dimension 1 is the frequency index; dimension 0 is time (see X1).
            FreqAxis.MaxIndex = result.Matrix.GetLength(1);

            Converter.Dt = model.Dt;
            Converter.FMin = result.FMin;
            Converter.FMax = result.FMax;
            Converter.MaxIndex = result.Matrix.GetLength(1);

            MaxCWT = $"{Properties.Resources.CWT}, {Properties.Resources.MaxComponent}: {Math.Round(result.MaxMHZ, 1)} {Properties.Resources.MHZ}";
            var matrix = result.Matrix;
            var hm = new HeatMapSeries() { Interpolate = true };
            hm.Data = matrix;
            hm.CoordinateDefinition = HeatMapCoordinateDefinition.Center;
            hm.X0 = 0;
            // Time extent is rows × Dt: for example 200 rows with Dt 25 gives X from 0 to 5000.
            hm.X1 = matrix.GetLength(0) * model.Dt;
            hm.Y0 = result.FMin;
            hm.Y1 = result.FMax;
            // ToList takes a snapshot of the old heat maps, so removing them does not change the
            // collection being enumerated. Afterwards only the new heat map is left.
            foreach (var h in PlotModelCwt.Series.OfType<HeatMapSeries>().ToList())
            {
                PlotModelCwt.Series.Remove(h);
            }
            PlotModelCwt.Series.Add(hm);
            PlotModelCwt.InvalidatePlot(true);
        }

        /// <summary>
        /// The work runs in order: Y title, FFT line, then CWT heat map. Any exception ends the run
        /// quietly, but the finally block still clears the flag.
        /// </summary>
        public async void Calculate()
        {
            // A Model set while a calculation is running is calculated after the running one ends.
            if (IsCalculating)
                return;
            var model = Model;
            try
            {
                if (model != null)
                {
                    YAxis.Title = model.YAxisUnits;
                    IsCalculating = true;
                    var result = await PulseSpecrumTools.Current.GetSpectrumAsync(model);
                    MaxFFT = $"{Properties.Resources.FFT}, {Properties.Resources.MaxComponent}: {Math.Round(result.MaxMHZ, 1)} {Properties.Resources.MHZ}";
                    Line.Points.Clear();
                    // Only the first half of the result array is plotted. X is in MHz: with Step
                    // 500000 and i = 4, X = 4 × 500000 / 1e6 = 2.0.
                    for (int i = 0; i < result.Result.Length / 2; i++)
                        Line.Points.Add(new DataPoint(i * result.Step / 1000000.0, result.Result[i]));
                    PlotModel.InvalidatePlot(true);
                    await CalculateCWT();
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                IsCalculating = false;
                // Example: Model A is being calculated when B is set. B's call returns early. When
                // A finishes, Model is B, not A, so B is calculated.
                if (Model != model)
                    Calculate();
            }
        }

        internal FreqConverter Converter { get; set; }
    }

    /// <summary>
    /// Turns a double on the FreqAxis scale into a frequency string with one decimal. It uses the
    /// same Scale and GetFreq chain as FreqAxis.FormatValueOverride. A value that is not a double
    /// converts to null.
    /// </summary>
    class FreqConverter : IValueConverter
    {
        public double Dt { get; set; } = 25.0;

        public int MaxIndex { get; set; } = 64;

        public double FMin { get; set; }

        public double FMax { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is double i)
            {
                var freq = PulseSpecrumTools.GetFreq(PulseSpecrumTools.Scale(i, FMin, FMax, 0, MaxIndex), Dt);
                return $"{freq:0.0}";
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Its tick labels pass each axis value x through Scale with the FMin..FMax and 0..MaxIndex
    /// ranges, then through GetFreq with Dt, and round the result to one decimal. Until
    /// CalculateCWT sets them, Dt is 25 and MaxIndex is 64.
    /// </summary>
    class FreqAxis : LinearAxis
    {
        public double Dt { get; set; } = 25.0;

        public int MaxIndex { get; set; } = 64;

        public double FMin { get; set; }

        public double FMax { get; set; }

        protected override string FormatValueOverride(double x)
        {
            return Math.Round(PulseSpecrumTools.GetFreq(PulseSpecrumTools.Scale(x, FMin, FMax, 0, MaxIndex), Dt), 1).ToString();
        }
    }
}
