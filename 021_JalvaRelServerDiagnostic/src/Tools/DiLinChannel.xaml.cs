/*
 * A chart tile for one DLinWaveformChannel. Setting Channel moves PropertyChanged subscriptions
 * from the old channel's waveforms and reflect entries to the new one. It then rebuilds the series
 * off the UI thread and redraws, and any later IsChecked change triggers the same rebuild. The
 * rebuild locks the model's SyncRoot and adds a line for each checked waveform. It also adds a
 * shaded band for each reflect region whose channel-level entry with the same Id is checked.
 * Double-clicking the tile toggles IsSelected and tells the enclosing DiLinWindow's view model to
 * show only this channel or all of them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using netExtensionLib.net4.Wpf;
using JalvaRel.Server.Diagnostic.Charts;
using System.Windows.Input;
using OxyPlot.Annotations;
using System.Threading.Tasks;

namespace JalvaRel.Server.Diagnostic.Tools
{
	/// <summary>
	/// Логика взаимодействия для DiLinChannel.xaml
	/// </summary>
	public partial class DiLinChannel : UserControl
	{
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(DiLinChannel), new PropertyMetadata(null));
		public static readonly DependencyProperty FooterProperty =
			DependencyProperty.Register("Footer", typeof(string), typeof(DiLinChannel), new PropertyMetadata(null));

		public static readonly DependencyProperty ChannelProperty =
			DependencyProperty.Register("Channel", typeof(DLinWaveformChannel), typeof(DiLinChannel),
			new PropertyMetadata(null, new PropertyChangedCallback(PropertyChangedCallback)));

		public DiLinChannel()
		{
			InitializeComponent();

			plot.SetCustomController();
			// The model is created once and reused; CreatePlotModel empties and refills it instead
			// of replacing it.
			plot.Model = Model = CreateModel(Properties.Resources.mV, Properties.Resources.Ns);
		}

		public PlotModel Model { get; }

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public string Footer
		{
			get { return (string)GetValue(FooterProperty); }
			set { SetValue(FooterProperty, value); }
		}

		public DLinWaveformChannel Channel
		{
			get { return (DLinWaveformChannel)GetValue(ChannelProperty); }
			set { SetValue(ChannelProperty, value); }
		}

		/// <summary>
		/// A plain property rather than a dependency property; it is toggled here and also set by
		/// the view model when it restores a selection after a reload.
		/// </summary>
		public bool IsSelected
		{
			get; set;
		}

		private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// ClickCount above 1 turns this into a double-click action; single clicks pass
				// through untouched.
				if (e.ClickCount > 1 && e.ChangedButton == MouseButton.Left && Channel != null)
				{
					if (this.FindVisualParent<DiLinWindow>() is DiLinWindow window)
					{
						IsSelected = !IsSelected;
						window.ViewModel.SelectChannel(Channel, IsSelected);
						e.Handled = true;
					}
				}
			}
			catch {}
		}
		private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d as DiLinChannel is DiLinChannel channel)
			{
				channel.PropertyChanged(e.OldValue as DLinWaveformChannel);
			}
		}

		private async void PropertyChanged(DLinWaveformChannel oldChannel)
		{
			try
			{
				// Unsubscribing first stops IsChecked changes on a channel no longer shown from
				// rebuilding this tile.
				if (oldChannel != null)
				{
					foreach (var wf in oldChannel.Waveforms)
					{
						wf.PropertyChanged -= Wf_PropertyChanged;
					}

					foreach (var r in oldChannel.Reflect)
					{
						r.PropertyChanged -= Wf_PropertyChanged;
					}
				}

				if (Channel is DLinWaveformChannel channel)
				{
					foreach (var wf in channel.Waveforms)
					{
						wf.PropertyChanged += Wf_PropertyChanged;
					}

					foreach (var r in channel.Reflect)
					{
						r.PropertyChanged += Wf_PropertyChanged;
					}

					// The rebuild runs on a pool thread, and the await resumes on the UI thread
					// for InvalidatePlot.
					await Task.Run(() => CreatePlotModel(channel));
					plot.InvalidatePlot();
				}
			}
			catch { }
		}

		private async void Wf_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			try
			{
				if (Channel is DLinWaveformChannel channel)
				{
					// Only IsChecked changes matter; other property changes leave the plot as it
					// is.
					if (e.PropertyName == "IsChecked")
					{
						await Task.Run(() => CreatePlotModel(channel));
						plot.InvalidatePlot();
					}
				}
			}
			catch { }
		}

		private void CreatePlotModel(DLinWaveformChannel channel)
		{
			// Holding SyncRoot keeps rendering from reading the model while series and annotations
			// are half rebuilt.
			lock (Model.SyncRoot)
			{
			Model.Series.Clear();
			Model.Annotations.Clear();

			foreach (var wf in channel.Waveforms.Where(w => w.IsChecked))
			{
				var series = new LineSeries() { Color = wf.Color, Title = wf.Title, Decimator = Decimator.Decimate };
				// x is the sample period times 10^9, so with adc_freq 100000000 it is 10 and point
				// p is placed at 10·p.
				double x = 1d / wf.Source.adc_freq * 1000000000;
				for (int p = 0; p < wf.Points.Length; p++)
				{
					series.Points.Add(new DataPoint(p * x, wf.Points[p]));
				}

				Model.Series.Add(series);

				foreach (var r in wf.Reflect)
				{
					// A region is drawn only when the channel-level reflect entry with the same Id
					// is checked, so one checkbox controls that region on every waveform.
					if (channel.Reflect.FirstOrDefault(i => i.Id == r.Id).IsChecked)
					{
						var rect = new RectangleAnnotation()
						{
							Fill = OxyColor.FromAColor(64, r.Color),
							MinimumY = -100000,
							MaximumY = 100000,
							MinimumX = r.Source.image_start * x,
							MaximumX = (r.Source.image_start + r.Source.image_len) * x,
							Text = r.Title,
							TextRotation = -90
						};

						Model.Annotations.Add(rect);
					}
				}
			}
			}
		}

		private static PlotModel CreateModel(string yAxisTitle, string xAxisTitle)
		{
			var plotModel = new PlotModel();
			plotModel.Background = OxyColors.LightGray;
			plotModel.IsLegendVisible = false;
			plotModel.PlotAreaBackground = OxyColors.WhiteSmoke;
			plotModel.Background = OxyColors.White;

			// No Position is set, so this axis takes OxyPlot's default left placement for the
			// value axis.
			var leftAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				TextColor = OxyColors.Red,
				Title = yAxisTitle,
				TickStyle = OxyPlot.Axes.TickStyle.Inside,
			};

			plotModel.Axes.Add(leftAxis);

			var bottomAxis = new LinearAxis
			{
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
				Position = AxisPosition.Bottom,
				AxisTitleDistance = 0,
				TextColor = OxyColors.Blue,
				Title = xAxisTitle,
				TickStyle = OxyPlot.Axes.TickStyle.Inside,
			};

			plotModel.Axes.Add(bottomAxis);

			return plotModel;
		}
	}
}
