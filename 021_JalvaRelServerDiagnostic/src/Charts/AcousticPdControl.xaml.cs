/*
 * Shows one acoustic channel's pulses as a time-domain plot (`plotSrc`) and as a phase-resolved
 * heat map (`plot`), plays the waveform as audio, and exports either plot. Setting `ItemsSource`
 * starts a new session, and a background task builds both models. Results are posted to the UI
 * thread and kept only if their session still matches. The spectrum control's filter output, a
 * refresh, or the PRPD toggle rebuild the same two models from other point lists. Playback goes
 * through a single `Player` guarded by `_playerLock`, and `TryStartPlayer` restarts it whenever
 * the data or the speed changes while it is playing.
 */
using CustomControls.WPF.Theme.Silver;
using JalvaRel.Data;
using ClosedXML.Excel;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib;
using netExtensionLib.Audio;
using netExtensionLib.Tasks;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public partial class AcousticPdControl : IDisposable, INotifyPropertyChanged, IComparable
	{
		/// <summary>
		/// Static, so every instance of the control queues its model builds through the same
		/// factory.
		/// </summary>
		private static readonly AbortableTaskFactory factory = new AbortableTaskFactory();
		/// <summary>
		/// Serialises creating, disposing and replacing `_player` across UI and worker threads;
		/// `PrepareWav` re-enters it through `DisposePlayer`, which works because C# locks are
		/// reentrant.
		/// </summary>
		private readonly object _playerLock = new object();
		private double _amplitude;
		/// <summary>
		/// Session token: each new `ItemsSource` stamps the current ticks here, and posted results
		/// carrying an older value are dropped on the UI thread.
		/// </summary>
		private long _session = DateTime.Now.Ticks;
		/// <summary>
		/// Playback speed selector used by `PrepareWav`: 0 halves the sample rate, 2 doubles it,
		/// and any other value leaves it unchanged.
		/// </summary>
		private int _speed = 1;
		private double _excess;
		private bool _lfhf = true;
		private int _number;
		private AcousticChannel _channel;
		/// <summary>
		/// Last list passed to `CreateDataModelAvg`, kept so the PRPD toggle can rebuild the heat
		/// map without recomputing the source points.
		/// </summary>
		private List<IAcousticPoint> _lastPulses;
		/// <summary>
		/// Most recent time-domain model; `spectrum_Filtered` reads its visible X range so a
		/// rebuilt plot keeps the user's zoom.
		/// </summary>
		private PlotModel _modelSrc;
		/// <summary>
		/// Which of the two cursor annotations the next double-click moves; it flips between 0 and
		/// 1 after each double-click.
		/// </summary>
		private int _index;
		private Player _player;

		public AcousticPdControl()
		{
			InitializeComponent();
			// Builds the colour legend strip as 64 equal grid columns, one rectangle per Jet
			// colour, matching the heat map's palette family.
			var palette = OxyPalettes.Jet(64);
			for (var i = 0; i < palette.Colors.Count; i++)
			{
				scale.ColumnDefinitions.Add(new ColumnDefinition());
				var brush = new SolidColorBrush(Color.FromArgb(palette.Colors[i].A, palette.Colors[i].R, palette.Colors[i].G, palette.Colors[i].B));
				var rect = new Rectangle { Fill = brush, Stroke = brush };
				scale.Children.Add(rect);
				Grid.SetColumn(rect, i);
			}
			// `lastSelected` is static, so a newly created control opens on the tab the user last
			// chose in any instance.
			if (lastSelected >= 0)
			{
				tabcontrol.SelectedIndex = lastSelected;
			}
			scaleFrom.Text = "0 %";
			scaleTo.Text = "100 %";
			plot.SetCustomController();
			plotSrc.SetCustomController();
		}

		public double Amplitude
		{
			get { return _amplitude; }
			set
			{
				_amplitude = value;
				OnPropertyChanged(nameof(Amplitude));
			}
		}

		public double Excess
		{
			get { return _excess; }
			set
			{
				_excess = value;
				OnPropertyChanged(nameof(Excess));
			}
		}

		public int Number
		{
			get { return _number; }
			set { _number = value; }
		}

		public List<IAcousticPoint> ItemsSource
		{
			get { return (List<IAcousticPoint>)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register("ItemsSource", typeof(List<IAcousticPoint>), typeof(AcousticPdControl),
				new FrameworkPropertyMetadata(null, ItemsSourceChanged));

		private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is AcousticPdControl control)
				control.ItemsSourceChanged();
		}

		internal void ItemsSourceChanged()
		{
			// A fresh session value makes any model build still running for the previous list
			// discard its result when it reaches the UI thread.
			_session = DateTime.Now.Ticks;
			play.IsEnabled = true;
			stop.IsEnabled = false;
			// Handlers are detached from the old models before they are replaced, so stale models
			// stop reacting to mouse and update events.
			if (plotSrc.Model != null)
			{
				plotSrc.Model.MouseDown -= model_MouseDown;
			}
			if (plot.Model != null)
			{
				plot.Model.Updated -= model_Updated;
			}
			DisposePlayer();
			if (ItemsSource == null)
			{
				plot.Model = null;
				plotSrc.Model = null;
				return;
			}
			indicator.IsBusy = true;
			// The list and its session value travel together, so `GetModelAsync` can tag its
			// posted results with the session they belong to.
			Factory.StartNew(GetModelAsync, new Tuple<List<IAcousticPoint>, long>(ItemsSource, _session));
			// For an empty list, `_channel` keeps the value from the previous list.
			if (ItemsSource.Count > 0)
			{
				_channel = ItemsSource[0].Owner;
			}
			if (_channel != null)
			{
				// The LF/HF checkbox is only offered when the channel's owner carries electric PD
				// data that `CreateDataModelSrc` can overlay.
				if (_channel?.Owner?.ElecticPD != null)
				{
					lfHfCheckbox.Visibility = Visibility.Visible;
				}
				else
				{
					lfHfCheckbox.Visibility = Visibility.Collapsed;
				}
			}
		}

		public static AbortableTaskFactory Factory
		{
			get { return factory; }
		}

		/// <summary>
		/// Runs on a factory worker thread: it builds the source model, posts it, then builds the
		/// heat map and posts that too. Each post applies only if `_session` still equals the value
		/// captured at start.
		/// </summary>
		private void GetModelAsync(object state)
		{
			var isThreadAbort = false;
			try
			{
				var tuple = state as Tuple<List<IAcousticPoint>, long>;
				if (tuple == null)
					return;
				var points = tuple.Item1;
				if (points != null)
				{
					var modelSrc = CreateDataModelSrc(points, null, null);
					Dispatcher.BeginInvoke(new Action<PlotModel, long>((m, i) =>
					{
						try
						{
							if (_session != i)
								return;
							plotSrc.Model = m;
							GetCursorText();
						}
						catch { }
					}), DispatcherPriority.Background, modelSrc, tuple.Item2);

					var model = CreateDataModelAvg(points);
					Dispatcher.BeginInvoke(new Action<PlotModel, long>((m, i) =>
					{
						try
						{
							if (_session != i)
								return;
							plot.Model = m;
						}
						catch { }
					}), DispatcherPriority.Background, model, tuple.Item2);
				}
			}
			catch (ThreadAbortException)
			{
				// On thread abort the busy indicator is left as it is; every other exit, including
				// a swallowed exception, queues clearing it at idle priority.
				isThreadAbort = true;
			}
			catch (Exception) { }
			finally
			{
				if (!isThreadAbort)
					Dispatcher.BeginInvoke(new Action(() => { indicator.IsBusy = false; }), DispatcherPriority.ApplicationIdle);
			}
		}

		/// <summary>
		/// Maps `value` linearly from [min, max] onto [minScale, maxScale] and clamps the result,
		/// e.g. Scale(50, 0, 100, 0, 255) = 127.5. When min equals max the division gives NaN or
		/// Infinity, and minScale is returned.
		/// </summary>
		private static float Scale(float value, float min, float max, float minScale, float maxScale)
		{
			var res = minScale + (value - min) / (max - min) * (maxScale - minScale);
			if (float.IsNaN(res) || float.IsInfinity(res))
			{
				return minScale;
			}
			if (res < minScale)
			{
				return minScale;
			}
			if (res > maxScale)
			{
				return maxScale;
			}
			return res;
		}

		/// <summary>
		/// Double-precision twin of the float overload, with the same clamping and the same
		/// minScale fallback for NaN or Infinity.
		/// </summary>
		private static double Scale(double value, double min, double max, double minScale, double maxScale)
		{
			var res = minScale + (value - min) / (max - min) * (maxScale - minScale);
			if (double.IsNaN(res) || double.IsInfinity(res))
			{
				return minScale;
			}
			if (res < minScale)
			{
				return minScale;
			}
			if (res > maxScale)
			{
				return maxScale;
			}
			return res;
		}

		/// <summary>
		/// Same mapping without clamping, so positions outside the range produce values outside
		/// [minScale, maxScale].
		/// </summary>
		private static double ScaleUnchecked(double value, double min, double max, double minScale, double maxScale)
		{
			return minScale + (value - min) / (max - min) * (maxScale - minScale);
		}

		public PlotModel CreateDataModelAvg(List<IAcousticPoint> pulses)
		{
			// Remembers the list so `UpdateAsync` can rebuild the heat map later.
			_lastPulses = pulses;
			return CreateDataModelSum(pulses);
		}

		/// <summary>
		/// Builds the phase-resolved heat map: phase 0–360 on X, amplitude in percent of the list's
		/// peak on Y. An empty list makes `pulses.Max` throw, and every caller wraps this call in a
		/// catch.
		/// </summary>
		public PlotModel CreateDataModelSum(List<IAcousticPoint> pulses)
		{
			// Copies the UI thread's cultures to this worker thread, so resource strings and
			// number formatting match the rest of the window.
			System.Threading.Thread.CurrentThread.CurrentCulture = Dispatcher.Thread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = Dispatcher.Thread.CurrentUICulture;
			var model = new PlotModel();
			// `model_Updated` snaps the X axis back whenever the user pans or zooms outside 0–360.
			model.Updated += model_Updated;
			model.PlotAreaBackground = OxyColors.WhiteSmoke;
			model.Background = OxyColors.White;

			var colorAxis = new LinearColorAxis { Position = AxisPosition.Left, Palette = OxyPalettes.Jet(256) };
			colorAxis.LowColor = OxyColors.Transparent;
			// OxyPlot draws values below Minimum with LowColor, so cells still at 0 stay
			// transparent and only filled cells are coloured.
			colorAxis.Minimum = 1e-10;
			colorAxis.IsAxisVisible = false;
			colorAxis.Title = Tools.Properties.Resources.Count;
			colorAxis.TitleFontSize = 1;
			colorAxis.TitleColor = OxyColors.Transparent;
			model.Axes.Add(colorAxis);

			var yAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.None,
				MinorGridlineStyle = LineStyle.None,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				TextColor = OxyColors.Red,
				Title = string.Format("{0}, %", Tools.Properties.Resources.Amplitude),
				TickStyle = TickStyle.Inside,
				Minimum = 0,
				Maximum = 100
			};
			model.Axes.Add(yAxis);

			var xAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.None,
				MinorGridlineStyle = LineStyle.None,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				Position = AxisPosition.Bottom,
				AxisTitleDistance = 0,
				TextColor = OxyColors.Blue,
				MajorStep = 45,
				MinorStep = 15,
				Title = Tools.Properties.Resources.Phase,
				TickStyle = TickStyle.Inside,
				Minimum = 0,
				Maximum = 360
			};
			model.Axes.Add(xAxis);

			var s1 = new HeatMapSeries
			{
				Interpolate = true,
				CoordinateDefinition = HeatMapCoordinateDefinition.Edge,
			};

			var w = 360;
			var h = 256;
			var scaleMinY = 0;
			var scaleMaxY = 100;
			var max = Math.Abs(pulses.Max(p => Math.Abs(p.Amplitude)));
			s1.Data = new double[w, h];
			s1.X0 = 0;
			s1.X1 = 360;
			s1.Y0 = scaleMinY;
			s1.Y1 = scaleMaxY;
			var offset = 0f;
			if (pulses.Count > 0)
			{
				offset = (float)pulses[0].Owner.Offset;
			}
			// Points are grouped per whole degree of phase, and each group contributes its peak
			// absolute amplitude as a percentage `s` of the overall peak `max`.
			foreach (var grp in pulses.GroupBy(p => (float)Math.Round(p.Phase, 0)))
			{
				var abs = Math.Abs(grp.Max(p => Math.Abs(p.Amplitude)));
				var s = abs / max * 100f;

				// Phase plus the channel offset, wrapped to a column in 0..359. For example, phase
				// 90 with offset 0 gives 90/360*359 = 89.75, which becomes column 89. A negative
				// sum stays negative after `%`, and Scale clamps it to column 0.
				var x = (int)Scale((grp.Key + offset) % 360, 0, 360f, 0, (w - 1f));
				// Fills the column from row 0 up to the scaled height. For example, s = 50 gives
				// (int)127.5 = 127, so rows 0..126 are filled. `Math.Max` keeps the higher
				// percentage where groups share a column.
				for (var i = 0; i < (int)Scale(s, scaleMinY, scaleMaxY, 0, h - 1f); i++)
				{
					if (x >= 0 && i >= 0)
					{
						s1.Data[x, i] = Math.Max(s, s1.Data[x, i]);
					}
				}
			}
			model.Series.Add(s1);
			var seriesSin = new LineSeries { Color = OxyColors.Gray };
			seriesSin.StrokeThickness = 1;
			seriesSin.TrackerFormatString = "{1}: {2:0.00}\n{3}: {4:0.00}";
			// Grey reference sine 50 + 50·sin(phase), sampled every 2 degrees, which spans exactly
			// the 0–100 % amplitude axis.
			for (int i = 0; i < 360; i += 2)
			{
				var a = Math.Sin(Math.PI / 180 * i) * 50 + 50;
				seriesSin.Points.Add(new DataPoint(i, a));
			}
			model.Series.Add(seriesSin);
			return model;
		}

		/// <summary>
		/// Builds the time-domain plot: amplitude against time in ms, an optional electric-pulse
		/// overlay, a reference sine and two cursors. When both minX and maxX are given, the X axis
		/// is fixed to them and the trace is drawn in DodgerBlue instead of Blue.
		/// </summary>
		public PlotModel CreateDataModelSrc(List<IAcousticPoint> pulses, double? minX, double? maxX)
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = Dispatcher.Thread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = Dispatcher.Thread.CurrentUICulture;
			var model = new PlotModel { PlotMargins = new OxyThickness(50, -5, -5, 20) };
			// Stored before the model is filled, so `_modelSrc` points at the newest model even if
			// a later step throws.
			_modelSrc = model;
			model.PlotAreaBackground = OxyColors.WhiteSmoke;
			model.Background = OxyColors.White;

			var yAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.None,
				MinorGridlineStyle = LineStyle.None,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				TextColor = OxyColors.Red,
				Title = Tools.Properties.Resources.AmpMv,
				TickStyle = TickStyle.Inside
			};
			model.Axes.Add(yAxis);

			var xAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.None,
				MinorGridlineStyle = LineStyle.None,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				Position = AxisPosition.Bottom,
				AxisTitleDistance = 0,
				TextColor = OxyColors.Blue,
				Title = Tools.Properties.Resources.TimeMs,
				TickStyle = TickStyle.Inside,
			};
			model.Axes.Add(xAxis);
			if (minX != null && maxX != null)
			{
				xAxis.Minimum = minX.Value;
				xAxis.Maximum = maxX.Value;
			}
			if (pulses.Count > 0)
			{
				var series = new FilteredLine
				{
					Color = OxyColors.Blue,
					StrokeThickness = 1
				};
				if (minX != null && maxX != null)
				{
					series.Color = OxyColors.DodgerBlue;
				}
				series.StrokeThickness = 1;
				// min and max start at 0, so the range found below always includes zero; the sine
				// centre and overlay scaling depend on this.
				float min = 0, max = 0;
				float maxtime = 0;
				var c = pulses[0].Owner;
				foreach (var pulse in pulses)
				{
					series.Points.Add(new DataPoint(pulse.Time * 1000d, pulse.Amplitude));
					min = Math.Min(pulse.Amplitude, min);
					max = Math.Max(pulse.Amplitude, max);
					maxtime = Math.Max(pulse.Time, maxtime);
				}
				series.TrackerFormatString = "{1}: {2:0.000}\n{3}: {4:0.000}";
				var maxabs = Math.Max(Math.Abs(max), Math.Abs(min));
				// `Calculate` runs separately and posts `Amplitude` and `Excess` later; `maxabs`
				// is the larger of |max| and |min|.
				Task.Factory.StartNew(Calculate, new Tuple<double, List<IAcousticPoint>>(maxabs, pulses));
				model.Series.Add(series);
				if (c?.Owner?.ElecticPD != null && _lfhf)
				{
					var electric = new LineSeries
					{
						Decimator = OxyPlot.Decimator.Decimate,
						Color = OxyColors.Red,
						StrokeThickness = 2,
					};
					// `pulses2` is a lazy `SelectMany` and is enumerated twice: once to find the
					// extremes, once to draw.
					var pulses2 = c.Owner.ElecticPD.SelectMany(c2 => c2);
					double minEl = double.MaxValue, maxEl = double.MinValue;
					foreach (var pulse in pulses2)
					{
						minEl = Math.Min(minEl, pulse.ActualAmplitude);
						maxEl = Math.Max(maxEl, pulse.ActualAmplitude);
					}
					// Each electric pulse becomes a vertical stick from 0 to its scaled height,
					// closed by `DataPoint.Undefined` so sticks are not joined. Positive sticks
					// are scaled so the largest one reaches the acoustic `max`, and negative ones
					// so the most negative reaches the acoustic `min`.
					foreach (var pulse in pulses2)
					{
						electric.Points.Add(new DataPoint(pulse.ActualTimeOfArrival, 0));
						if (pulse.ActualAmplitude > 0)
						{
							electric.Points.Add(new DataPoint(pulse.ActualTimeOfArrival, Scale(pulse.ActualAmplitude, 0, maxEl, 0, max)));
						}
						else
						{
							electric.Points.Add(new DataPoint(pulse.ActualTimeOfArrival, -Scale(Math.Abs(pulse.ActualAmplitude), 0, Math.Abs(minEl), 0, Math.Abs(min))));
						}
						electric.Points.Add(DataPoint.Undefined);
					}
					model.Series.Add(electric);
				}
				var seriesSin = new LineSeries { Color = OxyColors.Gray };
				seriesSin.TrackerFormatString = "{1}: {2:0.000}\n{3}: {4:0.000}";
				seriesSin.StrokeThickness = 1;
				// `plen` is the number of mains periods covered, e.g. frequency 50 and maxtime
				// 0.04 s give 2, so `i` runs to 720 degrees. Each degree maps to i/(360·50)·1000
				// ms, so the last point lands near 39.9 ms.
				var plen = c.Frequancy * maxtime;
				for (float i = 0; i < plen * 360; i += 2)
				{
					// The sine is shifted by the channel offset, has amplitude `maxabs`, and is
					// centred halfway between the signal's min and max.
					var a = Math.Sin(ConvertToRadians(i) + ConvertToRadians(c.Offset)) * maxabs + (max + min) / 2;
					seriesSin.Points.Add(new DataPoint(i / (360 * c.Frequancy) * 1000, a));
				}
				model.Series.Add(seriesSin);
				// Two vertical cursors start at the first and last sample time. `GetCursorText`
				// reads them as the first and last `LineAnnotation`, and double-clicks move them
				// through `model_MouseDown`.
				var cursor1 = new LineAnnotation { Type = LineAnnotationType.Vertical, X = 0 };
				cursor1.StrokeThickness = 2;
				cursor1.Color = OxyColors.Red;
				model.Annotations.Add(cursor1);
				var cursor2 = new LineAnnotation { Type = LineAnnotationType.Vertical };
				cursor2.StrokeThickness = 2;
				cursor2.X = maxtime * 1000d;
				cursor2.Color = OxyColors.Red;
				model.Annotations.Add(cursor2);
				model.MouseDown += model_MouseDown;
			}
			return model;
		}

		/// <summary>
		/// Posts `tuple.Item1` as `Amplitude` and a clamped excess figure as `Excess`. Any
		/// exception, such as a zero samples-per-period quotient, is swallowed, and nothing is
		/// posted.
		/// </summary>
		private void Calculate(object state)
		{
			try
			{
				var tuple = state as Tuple<double, List<IAcousticPoint>>;
				if (tuple == null)
					return;

				var n = 0.0f;
				var s = 0.0f;
				var e = 0.0f;

				var count = tuple.Item2.Count;
				if (count > 0)
				{
					var c = tuple.Item2[0].Owner;
					// Trims the sample count to whole periods. For example, SamplingRate 1000 and
					// frequency 50 give 20 samples per period, so 105 samples become 100.
					count = Math.Min(count - (count % (int)(c.SamplingRate / c.Frequancy)), count);
					for (int i = 0; i < count; i++)
					{
						var a = tuple.Item2[i].Amplitude;
						n += a * a;
						s += a * a * a * a;
					}
					// s/(n·n)·count equals the mean fourth power divided by the squared mean
					// square of the amplitudes; the constant is then subtracted.
					e = s / (n * n);
					e = e * count;
					e -= 1.4f;
				}
				// The result is clamped to 0..999, which also turns the 0 left for an empty list
				// into 0.
				e = Math.Min(Math.Max(e, 0), 999);
				Dispatcher.BeginInvoke(new Action<double, float>((a, ex) =>
				{
					Amplitude = a;
					Excess = ex;
				}), DispatcherPriority.Background, tuple.Item1, e);
			}
			catch { }
		}

		/// <summary>
		/// Shows both cursor positions, smaller first, and their distance, all rounded to 3
		/// decimals in milliseconds.
		/// </summary>
		public void GetCursorText()
		{
			try
			{
				var lines = plotSrc.Model.Annotations.OfType<LineAnnotation>();
				var cursor1 = lines.FirstOrDefault();
				var cursor2 = lines.LastOrDefault();
				if (cursor1 == null || cursor2 == null)
					return;
				var cur21 = Math.Min(cursor1.X, cursor2.X);
				var cur22 = Math.Max(cursor1.X, cursor2.X);
				x1v.Text = string.Format("{0} {1}", Math.Round(cur21, 3), Tools.Properties.Resources.Miliseconds);
				x2v.Text = string.Format("{0} {1}", Math.Round(cur22, 3), Tools.Properties.Resources.Miliseconds);
				x2x1v.Text = string.Format("{0} {1}", Math.Round(cur22 - cur21, 3), Tools.Properties.Resources.Miliseconds);
			}
			catch { }
		}

		private void model_MouseDown(object sender, OxyMouseDownEventArgs e)
		{
			try
			{
				// Only left double-clicks move a cursor; other clicks fall through to the plot's
				// normal handling.
				if (e.ChangedButton == OxyMouseButton.Left && e.ClickCount > 1)
				{
					var line = plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault();
					if (line != null)
					{
						var point = line.InverseTransform(e.Position);

						// Picks the cursor at position `_index` in annotation order: 0 is the
						// start cursor and 1 the end cursor added by `CreateDataModelSrc`.
						var applyToIndex = plotSrc.Model.Annotations.OfType<LineAnnotation>()
							.Select((a, i) => new { A = a, I = i })
							.Where(i => i.I == _index).Select(i => i.A).FirstOrDefault();
						if (applyToIndex != null)
						{
							applyToIndex.X = point.X;
							GetCursorText();
						}
						plotSrc.InvalidatePlot(true);
					}
					e.Handled = true;
					// Alternating the index lets consecutive double-clicks set the start and then
					// the end of a selection.
					_index = _index == 0 ? 1 : 0;
				}
			}
			catch { }
		}

		public static double ConvertToRadians(double angle)
		{
			return (Math.PI / 180) * angle;
		}

		/// <summary>
		/// Keeps the heat map's X axis inside 0–360 by resetting it whenever an update leaves it
		/// panned or zoomed beyond either bound.
		/// </summary>
		private void model_Updated(object sender, EventArgs e)
		{
			try
			{
				if (plot.Model != null && plot.Model.DefaultXAxis != null)
				{
					if (plot.Model.DefaultXAxis.ActualMaximum > 360)
					{
						plot.Model.DefaultXAxis.Reset();
					}
					if (plot.Model.DefaultXAxis.ActualMinimum < 0)
					{
						plot.Model.DefaultXAxis.Reset();
					}
				}
			}
			catch { }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private static int lastSelected = -1;

		public static int LastSelected
		{
			get { return lastSelected; }
			set { lastSelected = value; }
		}

		/// <summary>
		/// Records the chosen tab in the static field, so later controls reopen on it.
		/// </summary>
		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			lastSelected = (sender as TabControl).SelectedIndex;
		}

		/// <summary>
		/// Rebuilds both plots from the spectrum control's filtered result, taking the real part of
		/// each point as an amplitude. The work runs under `_playerLock`, so it cannot overlap
		/// player creation or disposal. `_channel` must already be set by `ItemsSourceChanged`.
		/// </summary>
		private void spectrum_Filtered(object sender, EventArgs e)
		{
			lock (_playerLock)
			{
				try
				{
					var points = spectrum.FilteredPoints;
					if (points == null)
						return;
					var pulses = new List<IAcousticPoint>();
					var frq = (float)_channel.Frequancy;
					// Only the first `SourceLen` points are used, so padding beyond the original
					// sample count is ignored.
					for (int i = 0, len = Math.Min(spectrum.SourceLen, points.Length); i < len; i++)
					{
						pulses.Add(new BaseAcousticPoint((float)points[i].Re, i, frq, _channel, _channel.SamplingRate));
					}
					PlotModel m;
					if (_modelSrc == null)
					{
						m = CreateDataModelSrc(pulses, null, null);
					}
					else
					{
						// Passes the current visible X range, so the rebuilt time plot keeps the
						// user's zoom.
						m = CreateDataModelSrc(pulses, _modelSrc.DefaultXAxis.ActualMinimum, _modelSrc.DefaultXAxis.ActualMaximum);
					}
					var model = CreateDataModelAvg(pulses);
					Dispatcher.BeginInvoke(new Action<PlotModel, PlotModel>((ms, ma) =>
					{
						try
						{
							plotSrc.Model = ms;
							plot.Model = ma;
							GetCursorText();
							// Restarts playback with the filtered signal only if something is
							// already playing.
							TryStartPlayer();
						}
						catch { }
					}), m, model);
				}
				catch (Exception bll)
				{
					MessageBox.Show(bll.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		private void refresh_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Resets the spectrum control's annotations with the values shown, then rebuilds
				// both plots from the unfiltered `ItemsSource`. This path does no session check.
				spectrum.ResetAnnotations(true, 0, 290000, true);
				Task.Factory.StartNew(RefreshAsync, ItemsSource);
			}
			catch (Exception bll)
			{
				MessageBox.Show(bll.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void RefreshAsync(object state)
		{
			try
			{
				var points = state as List<IAcousticPoint>;
				if (points != null)
				{
					var m = CreateDataModelSrc(points, null, null);
					var model = CreateDataModelAvg(points);
					Dispatcher.BeginInvoke(new Action<PlotModel, PlotModel>((ms, ma) =>
					{
						try
						{
							plotSrc.Model = ms;
							plot.Model = ma;
							GetCursorText();
							TryStartPlayer();
						}
						catch { }
					}), m, model);
				}
			}
			catch { }
		}

		private void play_Click(object sender, RoutedEventArgs e)
		{
			if (plotSrc.Model == null)
				return;
			play.IsEnabled = false;
			stop.IsEnabled = true;
			// Plays the first `FilteredLine` of the time plot; with none, `PrepareWav` returns
			// null and nothing plays.
			Task.Factory.StartNew(PlayAsync, plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault());
		}

		private void stop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				play.IsEnabled = true;
				stop.IsEnabled = false;
				DisposePlayer();
			}
			catch (Exception bll)
			{
				MessageBox.Show(bll.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Detaches and disposes the current player and queues hiding the progress marker.
		/// `_player` is cleared in `finally` even if disposal throws. Callers include `PrepareWav`
		/// and `Dispose`.
		/// </summary>
		private void DisposePlayer()
		{
			lock (_playerLock)
			{
				try
				{
					if (_player == null)
						return;
					_player.Progress -= _player_Progress;
					_player.Dispose();
					// BeginInvoke queues hiding the marker without blocking, and can be called from
					// worker threads.
					Dispatcher.BeginInvoke(new Action(() =>
					{
						progressRect.Visibility = Visibility.Collapsed;
					}));
				}
				catch { }
				finally
				{
					_player = null;
				}
			}
		}

		public int Speed
		{
			get { return _speed; }
			set
			{
				// Unchanged values return early, so setting the same speed does not restart
				// playback.
				if (_speed == value)
					return;
				_speed = value;
				OnPropertyChanged(nameof(Speed));
				TryStartPlayer();
			}
		}

		public bool Lfhf
		{
			get => _lfhf;
			set
			{
				if (_lfhf == value)
					return;
				_lfhf = value;
				OnPropertyChanged(nameof(Lfhf));
				// Rebuilds everything from the current list, because the electric overlay is
				// decided when the source model is built.
				ItemsSourceChanged();
			}
		}

		/// <summary>
		/// Only restarts when a player exists, so data refreshes never start playback on their own.
		/// </summary>
		private void TryStartPlayer()
		{
			if (_player != null)
				if (plotSrc.Model != null)
				{
					Task.Factory.StartNew(PlayAsync, plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault());
					return;
				}
		}

		/// <summary>
		/// Builds WAV data from the given series and starts a new player under `_playerLock`.
		/// `PrepareWav` has already disposed any previous player.
		/// </summary>
		private void PlayAsync(object state)
		{
			lock (_playerLock)
			{
				try
				{
					var data = PrepareWav(state as FilteredLine);
					if (data == null)
						return;
					_player = new Player();
					_player.Progress += _player_Progress;
					_player.Play(data);
				}
				catch (Exception bll)
				{
					MessageBox.Show(bll.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		private byte[] PrepareWav(FilteredLine series)
		{
			if (series == null || series.Points.Count == 0)
				return null;
			// Also stops current playback, including when called from `SavePlot` to write a .wav
			// file.
			DisposePlayer();
			var array = new short[series.Points.Count];
			// The low end is fixed at 0, so negative samples clamp to `short.MinValue`, while the
			// series peak maps to `short.MaxValue`. For example, a sample at half the peak gives
			// -32768 + 0.5·65535 = -0.5, which is cast to 0.
			var min = 0;
			var max = (float)series.Points.Max(p => p.Y);
			var minWav = short.MinValue;
			var maxWav = short.MaxValue;
			for (int i = 0; i < series.Points.Count; i++)
			{
				array[i] = (short)Scale((float)series.Points[i].Y, min, max, minWav, maxWav);
			}
			var frq = 44100;
			if (_channel != null && _channel.SamplingRate != 0)
			{
				// Integer arithmetic, e.g. a SamplingRate of 1,000,000 gives 20,000 Hz before the
				// speed adjustment.
				frq = _channel.SamplingRate / 100 * 2;
			}
			switch (_speed)
			{
				case 0:
					frq = frq / 2;
					break;
				case 2:
					frq = frq * 2;
					break;
				default:
					break;
			}
			return WaveSaver.SaveToArray(array, frq);
		}

		private void _player_Progress(object sender, PlayerProgressEventArgs e)
		{
			try
			{
				Dispatcher.BeginInvoke(new Action<double>(SyncPlayerProgress), e.Progress);
			}
			catch { }
		}

		/// <summary>
		/// Places the playback marker: `v` is the played fraction, taken of the data maximum. The
		/// marker is hidden when that time is outside the visible range. Otherwise it is mapped
		/// into the plot's pixel width; for example, a visible range of 0–40 ms, a width of 500 and
		/// m = 10 give left = 125.
		/// </summary>
		private void SyncPlayerProgress(double v)
		{
			try
			{
				var min = plotSrc.Model.DefaultXAxis.DataMinimum;
				var max = plotSrc.Model.DefaultXAxis.DataMaximum;
				var min2 = plotSrc.Model.DefaultXAxis.ActualMinimum;
				var max2 = plotSrc.Model.DefaultXAxis.ActualMaximum;
				var m = max * v;
				if (m > min2 && m < max2)
				{
					if (progressRect.Visibility != Visibility.Visible)
					{
						progressRect.Visibility = System.Windows.Visibility.Visible;
					}
				}
				else
				{
					if (progressRect.Visibility != System.Windows.Visibility.Collapsed)
					{
						progressRect.Visibility = Visibility.Collapsed;
					}
					return;
				}
				var width = plotSrc.ActualWidth - plotSrc.Model.PlotMargins.Left - plotSrc.Model.PlotMargins.Right;
				var left = ScaleUnchecked(m, min2, max2, 0, width);
				progressRect.Margin = new Thickness(plotSrc.Model.PlotMargins.Left + left, plotSrc.Model.PlotMargins.Top + 7.5,
					plotSrc.Model.PlotMargins.Right, plotSrc.Model.PlotMargins.Bottom + 7.5);
			}
			catch { }
		}

		public void Dispose()
		{
			DisposePlayer();
		}

		private void saveSource_Click(object sender, RoutedEventArgs e)
		{
			SavePlot(plotSrc, true, false);
		}

		private void saveFft_Click(object sender, RoutedEventArgs e)
		{
			SavePlot(spectrum.plot, false, true);
		}

		private void saveSum_Click(object sender, RoutedEventArgs e)
		{
			SavePlot(plot, false, false);
		}

		/// <summary>
		/// The saved format follows the chosen file's extension, not the dialog's filter index.
		/// `.wav` applies only when `canSaveWav` is set, `.xlsx` exports the plot's first
		/// `FilteredLine`, and anything else saves a bitmap at twice the on-screen size.
		/// </summary>
		private void SavePlot(PlotView plotview, bool canSaveWav, bool hz)
		{
			try
			{
				var scale = 2.0;
				var sfd = new SaveFileDialog
				{
					DefaultExt = ".bmp",
				};
				if (canSaveWav)
				{
					sfd.Filter = "Bitmap Image (.bmp)|*.bmp|Sound (.wav)|*.wav|XLSX (.xlsx)|*.xlsx";
				}
				else
				{
					sfd.Filter = "Bitmap Image (.bmp)|*.bmp|XLSX (.xlsx)|*.xlsx";
				}
				if (sfd.ShowDialog().GetValueOrDefault(false))
				{
					var ext = System.IO.Path.GetExtension(sfd.FileName);
					if (canSaveWav && ext.ToLowerInvariant().Contains("wav"))
					{
						var data = PrepareWav(plotSrc.Model.Series.OfType<FilteredLine>().FirstOrDefault());
						System.IO.File.WriteAllBytes(sfd.FileName, data);
					}
					else
					{
						if (System.IO.Path.GetExtension(sfd.FileName).ToLowerInvariant() == ".xlsx")
						{
							using (var workbook = new XLWorkbook())
							{
								var creatordex = 1;
								var filter = plotview.Model.Series.OfType<FilteredLine>().FirstOrDefault();
								if (filter != null)
								{
									var tbl = new DataTable();
									tbl.TableName = filter.Title;
									// `hz` selects the X column heading: frequency for the
									// spectrum plot, time in ms otherwise.
									if (hz)
									{
										tbl.Columns.Add(Tools.Properties.Resources.Hz, typeof(double));
									}
									else
									{
										tbl.Columns.Add(Tools.Properties.Resources.TimeMs, typeof(double));
									}
									tbl.Columns.Add(Tools.Properties.Resources.Value, typeof(double));
									foreach (var point in filter.Points)
									{
										tbl.Rows.Add(point.X, point.Y);
									}

									workbook.Worksheets.Add(tbl, creatordex.ToString());
									creatordex++;
								}
								workbook.SaveAs(sfd.FileName);
							}
						}
						else
						{
							plotview.SaveBitmap(sfd.FileName, (int)(plotview.ActualWidth * scale), (int)(plotview.ActualHeight * scale));
						}
					}
				}
			}
			catch (Exception bll)
			{
				MessageBox.Show(bll.Message, Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void this_MouseMove(object sender, MouseEventArgs e)
		{
			spectrum.Move(e);
		}

		private void this_MouseUp(object sender, MouseButtonEventArgs e)
		{
			spectrum.Release();
		}

		/// <summary>
		/// Orders controls by `Number`; any object that is not an `AcousticPdControl` sorts as
		/// smaller than this one (-1).
		/// </summary>
		public int CompareTo(object obj)
		{
			var ac = obj as AcousticPdControl;
			if (ac == null)
				return -1;
			return _number.CompareTo(ac._number);
		}

		/// <summary>
		/// Does nothing until a heat map has been built once, because the rebuild reuses
		/// `_lastPulses`.
		/// </summary>
		private void prpd_Checked(object sender, RoutedEventArgs e)
		{
			if (_lastPulses != null)
			{
				indicator.IsBusy = true;
				Task.Factory.StartNew(UpdateAsync);
			}
		}

		private void UpdateAsync()
		{
			try
			{
				if (_lastPulses != null)
				{
					var model = CreateDataModelAvg(_lastPulses);
					Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
					{
						try
						{
							if (plot.Model != null)
							{
								// The old model's `Updated` handler is removed, so only the new
								// heat map keeps its axis clamped.
								plot.Model.Updated -= model_Updated;
							}
							plot.Model = m;
							indicator.IsBusy = false;
						}
						catch { }
					}), model);
				}
			}
			catch
			{
				Dispatcher.BeginInvoke(new Action(() => { indicator.IsBusy = false; }));
			}
		}

		private void spectrumSelected_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Sorting by X makes the selection independent of which cursor was moved last.
				var lines = plotSrc.Model.Annotations.OfType<LineAnnotation>().OrderBy(s => s.X).ToArray();
				if (lines.Length > 1)
				{
					// Cursor positions are in milliseconds, while point times are in seconds,
					// hence the division by 1000.
					var from = lines[0].X / 1000;
					var to = lines[1].X / 1000;
					var s = ItemsSource.Where(s2 => s2.Time >= from && s2.Time <= to).ToList();
					if (s.Count > 0)
					{
						new SpectrumWindow(s) { Owner = Window.GetWindow(this) }.ShowDialog();
					}
				}
			}
			catch (Exception bll)
			{
				MessageBox.Show(bll.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void applyFilter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				spectrum.ApplyFilter();
			}
			catch (Exception bll)
			{
				MessageBox.Show(bll.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
