/*
 * Shows one channel's trends as a vertical stack of RuntimeTrendComplex plots, one per requested
 * content kind. Animate rebuilds the stack only when the requested contents change. It lays the
 * visible plots into grid rows with separators between them, then passes the data to every plot.
 * PlaybackTime and MaxKeepSeconds are stored here, pushed to existing plots when set, and copied
 * into each plot when it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using OxyPlot.Wpf;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts
{
	/// <summary>
	/// Логика взаимодействия для RuntimeTrendGroup.xaml
	/// </summary>
	public partial class RuntimeTrendGroup : UserControl
	{
		public RuntimeTrendGroup()
		{
			InitializeComponent();
		}

		private DateTime? _playbackTime;
		public DateTime? PlaybackTime
		{
			get => _playbackTime;
			set
			{
				_playbackTime = value;
				Plots.ForAll(p => p.PlaybackTime = value);
			}
		}

		/// <summary>
		/// Starts from the KeepTrend setting read as minutes: 10 becomes 600 seconds.
		/// </summary>
		private double _maxKeepSeconds = TimeSpan.FromMinutes(Settings.Default.KeepTrend).TotalSeconds;
		public double MaxKeepSeconds
		{
			get => _maxKeepSeconds;
			set
			{
				_maxKeepSeconds = value;
				Plots.ForAll(p => p.MaxKeepSeconds = value);
			}
		}

		private readonly List<RuntimeTrendComplex> _plots = new List<RuntimeTrendComplex>();
		public List<RuntimeTrendComplex> Plots => _plots;

		public void Animate(List<MonitorData> data, int channel,MonitorDataBuffer buffer, RuntimeTrendContent[] content, bool useNcls)
		{
			try
			{
				//Если список графиков не соответствует содержимому, пересоздаём его
				if (_plots.Count != content.Length || !_plots.Select(p=>p.DefaultContent).SequenceEqual(content))
				{
					// SequenceEqual is order-sensitive, so the same kinds in a new order also
					// trigger a full rebuild; the old plots are discarded, not reused.
					ClearAll();
					//создаём по сложному тренду на каждый вид содержимого
					foreach (var cor in content)
					{
						var complexPlot = new RuntimeTrendComplex()
						{
							PlaybackTime = this.PlaybackTime,
							MaxKeepSeconds = this.MaxKeepSeconds,
							DefaultContent = cor
						};
						_plots.Add(complexPlot);
						if (cor == RuntimeTrendContent.Current)
						{
							//график тока не нужен для канала УВЧ
							if (data.FirstOrDefault(d => (d.IsUHF) && d.Channel == channel) != null)
							{
								// Any UHF item on this channel hides the Current plot; it stays in
								// _plots and is still animated below, but gets no grid row.
								complexPlot.Visibility = Visibility.Collapsed;
							}
						}
					}
					//проверяем, какие графики могут быть добавлены
					int row = 0;
					var plotsVisible = _plots.Where(p => p.Visibility != Visibility.Collapsed).ToArray();
					for (int index = 0; index < plotsVisible.Length; index++)
					{
						var plot = plotsVisible[index];
						// Each visible plot takes a star-sized row and each gap gets an Auto row
						// with a Separator: three visible plots give five rows.
						root.RowDefinitions.Add(new RowDefinition());
						Grid.SetRow(plot, row);
						root.Children.Add(plot);
						row++;

						//разделяем подходящие по условиям графики линиями
						if (index != plotsVisible.Length - 1)
						{
							root.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
							var line = new Separator();
							Grid.SetRow(line, row);
							root.Children.Add(line);
							row++;
						}
					}
				}
				//запускаем анимацию
				foreach (var plot in _plots)
				{
					plot.Animate(data, channel,buffer, plot.DefaultContent, useNcls);
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
		}

		public void ClearAll()
		{
			root.RowDefinitions.Clear();
			_plots.Clear();
			root.Children.Clear();
		}

		public void Clear()
		{
			// Clears plot contents but keeps the layout, unlike ClearAll, which drops the plots so
			// the next Animate rebuilds them.
			Plots.ForAll(p => p.Clear());
		}

		private void OutDebugMessage(Exception exc)
		{
		}
	}

}
