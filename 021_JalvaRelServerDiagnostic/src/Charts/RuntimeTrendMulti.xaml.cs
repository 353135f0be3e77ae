/*
 * Places two RuntimeTrendGroup stacks side by side: plot1 shows the main channel, and plot0 shows
 * an optional additional channel and is collapsed when there is none. Animate remembers the last
 * channel, additional channel, NCLS flag and common-scale flag and acts only on changes. When
 * common scale is on, it gives plots of the same content in both groups one shared Y range.
 * RuntimeScaleSettings holds one shared set of HF and UHF scale and filter thresholds, loaded from
 * and saved to application settings. It uses ScaleSettings to mark single pulses as blocked and to
 * recount the unblocked ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using OxyPlot.Wpf;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Xml;

namespace JalvaRel.Server.Diagnostic.Charts
{
	/// <summary>
	/// Логика взаимодействия для RuntimeTrendMulti.xaml
	/// </summary>
	public partial class RuntimeTrendMulti : UserControl
	{
		public RuntimeTrendMulti()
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
				Plots().ForAll(p => p.PlaybackTime = value);
			}
		}

		private double _maxKeepSeconds = TimeSpan.FromMinutes(Settings.Default.KeepTrend).TotalSeconds;
		public double MaxKeepSeconds
		{
			get => _maxKeepSeconds;
			set
			{
				_maxKeepSeconds = value;
				Plots().ForAll(p => p.MaxKeepSeconds = value);
			}
		}

		/// <summary>
		/// Yields plot0 and then plot1, so the PlaybackTime and MaxKeepSeconds setters reach both
		/// groups.
		/// </summary>
		public IEnumerable<RuntimeTrendGroup> Plots()
		{
			yield return plot0;
			yield return plot1;
		}

		/// <summary>
		/// Starts at -1, so the first Animate call with any other channel counts as a channel
		/// change and resets the common scale.
		/// </summary>
		private int _lastChannel = -1;
		/// <summary>
		/// Starts null, so a first call without an additional channel leaves the column layout as
		/// the XAML defines it.
		/// </summary>
		private int? _lastAdditionalChannel = null;
		private bool _commonScale = false;
		private bool _useNcls = false;
		public void Animate(List<MonitorData> data, int channel,int? additionalChannel,MonitorDataBuffer buffer, bool useNcls, RuntimeTrendContent[] plots, bool commonScale)
		{
			try
			{
				if (_lastAdditionalChannel != additionalChannel)
				{

					// With a second channel the two columns share the width equally.
					if (additionalChannel != null)
					{
						this.cd0.Width = new GridLength(1, GridUnitType.Star);
						this.cd1.Width = new GridLength(1, GridUnitType.Star);
						this.plot0.Visibility = Visibility.Visible;
						this.separator.Visibility = Visibility.Visible;
					}
					else
					{
						// With no additional channel the left column shrinks to its content, plot0
						// is hidden, and its plots are dropped, so a later additional channel
						// rebuilds them.
						this.cd0.Width = GridLength.Auto;
						this.cd1.Width = new GridLength(1, GridUnitType.Star);
						this.plot0.Visibility = Visibility.Collapsed;
						this.separator.Visibility = Visibility.Collapsed;
						plot0.ClearAll();
						ResetCommonScale();
					}
					_lastAdditionalChannel = additionalChannel;
				}

				if (_lastChannel != channel || useNcls != _useNcls)
				{
					//каналы не будут одинаковые, потому что 0 нет
					_useNcls = useNcls;
					_lastChannel = channel;
					// A new main channel or NCLS mode discards the shared ranges, because they
					// came from the previous data.
					ResetCommonScale();
				}
				// Both groups receive the same content list, so their plots can be paired by
				// DefaultContent for common scaling.
				plot1.Animate(data, channel, buffer, plots,useNcls);
				if (additionalChannel != null)
				{
					plot0.Animate(data, (int)additionalChannel, buffer, plots,useNcls);
				}
				// Only the switch to off resets the limits; the switch to on is handled by the
				// pass below.
				if(_commonScale!=commonScale)
				{
					_commonScale = commonScale;
					if(commonScale==false)
					{
						ResetCommonScale();
					}
				}
				//тут надо применить общий масштаб для графиков, если масштабирование включено
				if (commonScale && additionalChannel != null)
				{
					// Runs after both groups have animated in this call. Plots are grouped by
					// content: for example, Amp in plot0 spanning 0..40 and Amp in plot1 spanning
					// 5..60 both get 0..60.
					var queryGroup = plot0.Plots.Concat(plot1.Plots).GroupBy(p => p.DefaultContent);
					foreach (var group in queryGroup)
					{
						// Plots whose actual limits are NaN are skipped.
						RuntimeTrendComplex[] plots_ = group.Where(p => !double.IsNaN(p.plot.Drawer.ActualPlotMax) && !double.IsNaN(p.plot.Drawer.ActualPlotMin)).ToArray();
						// A content that has only one plot with usable limits keeps that plot's
						// own limits.
						if (plots_.Length >= 2)
						{
							double max = plots_.Max(p => p.plot.Drawer.ActualPlotMax);
							double min = plots_.Min(p => p.plot.Drawer.ActualPlotMin);
							foreach (var plot in plots_)
							{
								plot.plot.Drawer.PlotMax = max;
								plot.plot.Drawer.PlotMin = min;
							}
						}
					}
				}
				
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
		}

		/// <summary>
		/// Writes NaN into PlotMax and PlotMin of every plot in both groups, removing any shared
		/// range set by common scaling.
		/// </summary>
		private void ResetCommonScale()
		{
			foreach (var plot in plot0.Plots.Concat(plot1.Plots))
			{
				plot.plot.Drawer.PlotMax = double.NaN;
				plot.plot.Drawer.PlotMin = double.NaN;
			}
		}

		public void Clear()
		{
			Plots().ForAll(p => p.Clear());
		}

		private void OutDebugMessage(Exception exc)
		{
		}
	}

	/// <summary>
	/// Хранит настройки масштаба и фильтрации для трендов
	/// </summary>
	public class RuntimeScaleSettings : INotifyPropertyChanged
	{
		/// <summary>
		/// Created once, when the type is initialized; every caller of Factory gets this same
		/// instance.
		/// </summary>
		private static readonly RuntimeScaleSettings factory = LoadScaleSettings();
		/// <summary>
		/// An empty setting string or any deserialization failure gives the built-in defaults.
		/// </summary>
		private static RuntimeScaleSettings LoadScaleSettings()
		{
			try
			{
				if (string.IsNullOrEmpty(Settings.Default.RuntimeScaleSettings))
				{
					return new RuntimeScaleSettings();
				}
				return Settings.Default.RuntimeScaleSettings.StringDeserializeAs<RuntimeScaleSettings>();
			}
			catch
			{
				return new RuntimeScaleSettings();
			}
		}

		public static void SaveFactory()
		{
			// Stores the shared instance as a string in Settings.Default; if serialization fails,
			// the error is ignored and the previous string stays.
			try
			{
				Settings.Default.RuntimeScaleSettings = factory.StringSerializeAs();
			}
			catch
			{

			}
		}

		public static RuntimeScaleSettings Factory
		{
			get
			{
				return factory;
			}
		}


		/// <summary>
		/// Built-in defaults, used when no saved string exists; each holds a threshold Value inside
		/// a Min..Max range.
		/// </summary>
		private ScaleSettings _scaleHf = new ScaleSettings() { Value = 50, Min = 0.001, Max = 200 };
		private ScaleSettings _filterHf = new ScaleSettings() { Value = 5, Min = 0.0, Max = 100 };
		private ScaleSettings _scaleUhf = new ScaleSettings() { Min = -75, Max = 0, Value = -20 };
		private ScaleSettings _filterUhf = new ScaleSettings() { Value = -60, Min = -75, Max = 0 };

		public ScaleSettings ScaleHf { get => _scaleHf; set { _scaleHf = value; OnPropertyChanged("ScaleHf"); } }
		public ScaleSettings FilterHf { get => _filterHf; set { _filterHf = value; OnPropertyChanged("FilterHf"); } }
		public ScaleSettings ScaleUhf { get => _scaleUhf; set { _scaleUhf = value; OnPropertyChanged("ScaleUhf"); } }
		public ScaleSettings FilterUhf { get => _filterUhf; set { _filterUhf = value; OnPropertyChanged("FilterUhf"); } }

		/// <summary>
		/// Получить параметры фильтрации для канала
		/// </summary>
		/// <param name="isHf"></param>
		/// <returns></returns>
		public ScaleSettings GetEnabledFilter(bool isHf)
		{
			// Returns the HF or UHF filter only when it exists and is enabled; null means no
			// filtering for that channel kind.
			if (isHf)
			{
				if (_filterHf != null && _filterHf.IsEnabled)
				{
					return _filterHf;
				}
			}
			else
			{
				if (_filterUhf != null && _filterUhf.IsEnabled)
				{
					return _filterUhf;
				}
			}
			return null;
		}

		public ScaleSettings GetScaleSettings(IPdChannel<IComplexPulse> channel)
		{
			// Chooses between the same two filters as GetEnabledFilter, using the channel's IsHF.
			if (channel.IsHF)
			{
				if (_filterHf != null && _filterHf.IsEnabled)
				{
					return _filterHf;
				}
			}
			else
			{
				if (_filterUhf != null && _filterUhf.IsEnabled)
				{
					return _filterUhf;
				}
			}
			return null;
		}

		/// <summary>
		/// Установить свойство включенности для обоих фильтров
		/// </summary>
		/// <param name="hf"></param>
		/// <param name="unf"></param>
		public void SetFilterEnabled(bool hf, bool unf)
		{
			// A null filter is skipped, so a missing filter stays missing.
			if (_filterHf != null)
			{
				_filterHf.SetEnabled(hf);
			}
			if (_filterUhf != null)
			{
				_filterUhf.SetEnabled(unf);
			}
		}

		/// <summary>
		/// Отфильтровать полученные данные на основании
		/// фильтра
		/// </summary>
		/// <param name="data"></param>
		public void Filter(MonitorDataDescriptor data)
		{
			// Marks every pulse of each enabled item as blocked or not and stores the count of
			// unblocked pulses, multiplied by the parent's Divider unless that is 0: 7 passing
			// pulses with Divider 4 give 28.
			try
			{
				// When both filters are off, pulses keep their previous IsBlocked flags and
				// FilteredPulseCount is left unchanged.
				if (!FilterHf.IsEnabled && !FilterUhf.IsEnabled)
				{
					return;
				}
				ScaleSettings ss = null;
				foreach (var item in data.Data.Where(i => i.IsEnabled))
				{
					// Each item uses the filter for its own kind, UHF or HF.
					if (item.IsUHF)
					{
						ss = _filterUhf;
					}
					else
					{
						ss = FilterHf;
					}
					ushort ac = 0;
					foreach (var item2 in item.Pulses)
					{
						ss.Process(item2, item.IsUHF);
						if (!item2.IsBlocked)
						{
							ac++;
						}
					}
					if (item.Parent.Divider == 0)
					{
						item.FilteredPulseCount = ac;
					}
					else
					{
						item.FilteredPulseCount = (ushort)(ac * item.Parent.Divider);
					}
				}
			}
			catch
			{

			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <summary>
	/// Описывает границы и пороговое значение для масштаба или фильтра
	/// </summary>
	public class ScaleSettings : INotifyPropertyChanged
	{
		public void SetEnabled(bool value)
		{
			IsEnabled = value;
		}

		private bool _isEnabled;
		/// <summary>
		/// Показывает надо ли применять фильтрацию
		/// </summary>
		public bool IsEnabled
		{
			// A change raises both Autoscale and IsEnabled, because Autoscale is its inverse;
			// setting the same value raises nothing.
			get => _isEnabled; set
			{
				if (_isEnabled == value)
				{
					return;
				}
				_isEnabled = value;
				OnPropertyChanged("Autoscale");
				OnPropertyChanged("IsEnabled");
			}
		}

		/// <summary>
		/// Выключенность
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		private bool Autoscale
		{
			get => !_isEnabled; set
			{
				if (_isEnabled == !value)
				{
					return;
				}
				_isEnabled = !value;
				OnPropertyChanged("Autoscale");
				OnPropertyChanged("IsEnabled");
			}
		}

		private double _min;
		private double _max;
		private double _value;

		/// <summary>
		/// Минимальное значение
		/// </summary>
		public double Min
		{
			get => _min;
			set
			{
				// The Min, Max and Value setters ignore an equal value, so bound views are
				// notified only of real changes.
				if (_min == value)
				{
					return;
				}
				_min = value;
				OnPropertyChanged("Min");
			}
		}

		/// <summary>
		/// Максимальное значение
		/// </summary>
		public double Max
		{
			get => _max;
			set
			{
				if (_max == value)
				{
					return;
				}
				_max = value;
				OnPropertyChanged("Max");
			}
		}

		/// <summary>
		/// Текущее
		/// </summary>
		public double Value
		{
			get => _value;
			set
			{
				if (_value == value)
				{
					return;
				}
				_value = value;
				OnPropertyChanged("Value");
			}
		}

		/// <summary>
		/// Обработать коллекцию импульсов, взвесив их амплитуды на заданную чувствительность.
		/// Для УВЧ - не учитывается
		/// </summary>
		/// <param name="pulses"></param>
		/// <param name="sens"></param>
		/// <returns></returns>
		public IEnumerable<IComplexPulse> Process(IEnumerable<IComplexPulse> pulses, bool isHf, double sens)
		{
			// HF pulses pass when the absolute amplitude times sens exceeds Value; UHF pulses
			// compare the signed amplitude directly. The result is lazy and is evaluated only when
			// enumerated.
			if (isHf)
			{
				return pulses.Where(f => (Math.Abs(f.ActualAmplitude) * sens) > Value);
			}
			else
			{
				return pulses.Where(f => f.ActualAmplitude > Value);
			}
		}

		public void Process(BriefPulse pulse, bool isUhf)
		{
			// Here the flag means UHF, the opposite of isHf in the overload above. A pulse is
			// blocked only below the threshold, so an equal value passes: HF with Value 5,
			// amplitude -2 and Sens 3 gives 6, not blocked.
			if (isUhf)
			{
				pulse.IsBlocked = pulse.ActualAmplitude < _value;
			}
			else
			{
				pulse.IsBlocked = Math.Abs(pulse.ActualAmplitude) * pulse.Owner.Sens < _value;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
