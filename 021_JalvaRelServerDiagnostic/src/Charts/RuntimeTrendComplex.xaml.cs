using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.CommonControlos;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public partial class RuntimeTrendComplex : UserControl
	{
		#region Constant and Readonly Fields
		private static readonly double SQRT3 = Math.Sqrt(3);
		private readonly object _lock = new object();

		#endregion

		#region Fields
		private double _maxKeepSeconds = TimeSpan.FromMinutes(Settings.Default.KeepTrend).TotalSeconds;
		private readonly List<KeyValuePair<DateTime, double>> _dataSource = new List<KeyValuePair<DateTime, double>>();
		private bool _useNcls;
		private RuntimeTrendContent _lastContent = RuntimeTrendContent.None;
		private RuntimeTrendContent _defaultContent = RuntimeTrendContent.None;
		private bool _isUnitsUndefined = true;
		private bool _isUhf;
		private MeasurementType _measurementType = MeasurementType.Undefined;

		#endregion

		#region .ctor
		public RuntimeTrendComplex()
		{
			InitializeComponent();
		} 
		#endregion

		public DateTime? PlaybackTime { get; set; }

		public double MaxKeepSeconds { get => _maxKeepSeconds; set => _maxKeepSeconds = value; }

		public void Animate(List<MonitorData> data, int channel, MonitorDataBuffer buffer, RuntimeTrendContent content, bool useNcls)
		{
			try
			{
				if (!IsVisible) return;
				Task.Factory.StartNew(AnimateAsync, new Tuple<List<MonitorData>, int, MonitorDataBuffer, RuntimeTrendContent, bool>(data, channel, buffer, content, useNcls));
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
		}

		public RuntimeTrendContent DefaultContent { get => _defaultContent; set => _defaultContent = value; }

		private void SetUnits()
		{
			try
			{
				switch (_lastContent)
				{
					case RuntimeTrendContent.Count:
						unitbox.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount;
						break;
					case RuntimeTrendContent.AmpQ2:
						unitbox.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeQ2;
						break;
					case RuntimeTrendContent.Amp:
						unitbox.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeQ02;
						break;
					case RuntimeTrendContent.AmpMax:
						unitbox.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeMax;
						break;
					case RuntimeTrendContent.Current:
						unitbox.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PDCurrent;
						break;
					default:
						unitbox.Text = _isUhf ? JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Energy : JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Pdi;
						break;
				}
			}
			catch
			{
				return;
			}
			finally
			{
				_isUnitsUndefined = false;
			}				
		}
		
		public static double GetVal(MonitorData data, RuntimeTrendContent content, bool useNcls)
		{
			switch (content)
			{
				case RuntimeTrendContent.Count:
					return data.Parent.Divider < 1 ? data.FilteredPulseCount : data.FilteredPulseCount * data.Parent.Divider;
				case RuntimeTrendContent.Amp:
					if (data.FilteredPulseCount < 10) return data.IsUHF ? -75 : 0;
					var amp = data.Q02() * PulseUnitTools.GetAmpFactor(data.MeasurementType, useNcls, data.IsUHF);
					if (!data.IsUHF && useNcls) amp *= data.Sens;
					return amp;
				case RuntimeTrendContent.AmpQ2:
					if (data.FilteredPulseCount < 10) return data.IsUHF ? -75 : 0;
					var amp2 = data.Q2() * PulseUnitTools.GetAmpFactor(data.MeasurementType, useNcls, data.IsUHF);
					if (!data.IsUHF && useNcls) amp2 *= data.Sens;
					return amp2;
				case RuntimeTrendContent.AmpMax:
					var amp3 = data.MaxAmp() * PulseUnitTools.GetAmpFactor(data.MeasurementType, useNcls, data.IsUHF);
					if (!data.IsUHF && useNcls) amp3 *= data.Sens;
					return amp3;
				case RuntimeTrendContent.Current:
					return data.IsUHF || data.PDI == 0 || data.RatedVoltage == 0 ? 0 : (data.PDI / 1000d) / (data.RatedVoltage * 1000d / SQRT3) * 1000000;
				default:
					return data.PDI;
			}
		}

		private void AnimateAsync(object state)
		{
			lock (_lock)
			{
				try
				{
					if (!(state is Tuple<List<MonitorData>, int, MonitorDataBuffer, RuntimeTrendContent, bool> param)) return;
					var data = param.Item1;
					var channel = param.Item2;
					var buffer = param.Item3;
					var content = param.Item4;
					var ncls = param.Item5;
					var contentChanged = false;
					if (_lastContent != content)
					{
						contentChanged = true;
						_lastContent = content;
						Clear();
					}

					var monitor = data.FirstOrDefault(i => i.Channel == channel && i.IsReady);
					ClearSource(_maxKeepSeconds);
					if (monitor == null) return;
					if (_isUhf != monitor.IsUHF || contentChanged || _useNcls != ncls || _isUnitsUndefined)
					{
						Dispatcher.BeginInvoke(new Action(SetUnits));
						Clear();
					}

					_useNcls = ncls;
					_measurementType = monitor.MeasurementType;
					_isUhf = monitor.IsUHF;

					switch (content)
					{
						case RuntimeTrendContent.Count:
							plot.Drawer.ForceCelling = true;
							plot.Drawer.Minimum = 0;
							break;
						case RuntimeTrendContent.Power:
							plot.Drawer.Minimum = 0;
							break;
						case RuntimeTrendContent.Current:
							plot.Drawer.Minimum = 0;
							break;
						case RuntimeTrendContent.Amp:
						case RuntimeTrendContent.AmpMax:
						case RuntimeTrendContent.AmpQ2:
							if (monitor.MeasurementType == MeasurementType.SCD || ((int)monitor.MeasurementType == 255 && monitor.IsUHF))
							{
								plot.Drawer.Minimum = -75;
								plot.Drawer.DownShift = -20;
								plot.Drawer.Step = 5;
							}
							else
							{
								plot.Drawer.Minimum = 0;
							}
							break;
					}

					if (monitor.IsReady)
					{
						var fromBuffer = false;
						if (_dataSource.Count == 0 && buffer.Items.TryGetValue((uint)channel, out var buffer2) && buffer2.Count > 0)
						{
							_dataSource.AddRange(from i in buffer2 where i.Value.IsReady orderby i.Key select new KeyValuePair<DateTime, double>(i.Key, GetVal(i.Value, content, ncls)));
							fromBuffer = true;
						}
						if (!fromBuffer) _dataSource.Add(new KeyValuePair<DateTime, double>(monitor.Timestamp, GetVal(monitor, content, ncls)));

						plot.AppendData(from p in _dataSource select new Point(p.Key.Ticks, p.Value));
					}
					else if (_dataSource.Count > 0)
					{
						_dataSource.Add(new KeyValuePair<DateTime, double>(DateTime.Now, _isUhf ? -75 : 0));
					}

					Dispatcher.BeginInvoke(new Action(SetTime), System.Windows.Threading.DispatcherPriority.Background, null);
				}
				catch (Exception exc)
				{
					OutDebugMessage(exc);
				}
			}
		}

		private void SetTime()
		{
			lock (_lock)
			{
				var t0 = new DateTime((long)plot.Drawer.MinX);
				var t1 = new DateTime((long)plot.Drawer.MaxX);
				var v0 = plot.Drawer.MinY;
				var v1 = plot.Drawer.MaxY;

				if (_dataSource.Count > 1)
				{
					if (PlaybackTime != null)
					{
						var keep = t1 - t0;
						t1 = (DateTime)PlaybackTime;
						t0 = (DateTime)PlaybackTime - keep;
					}
					this.t0.Text = t0.ToLongTimeString();
					this.t1.Text = t0.AddMinutes((t1 - t0).TotalMinutes / 2).ToLongTimeString();
					this.t2.Text = t1.ToLongTimeString();
				}
				else
				{
					this.t0.Text = DateTime.Now.ToLongTimeString();
					this.t1.Text = DateTime.Now.ToLongTimeString();
					this.t2.Text = DateTime.Now.ToLongTimeString();
				}

				if (_dataSource.Count > 0)
				{
					string min, mid, max;
					if ((int)_lastContent == 0 && _isUhf)
					{
						min = Math.Round(v0, 1).ToString();
						mid = Math.Round((v1 + v0) / 2, 1).ToString();
						max = Math.Round(v1, 1).ToString();
					}
					else
					{
						min = DoubleTools.SmartRound(v0).ToString();
						mid = DoubleTools.SmartRound((v1 + v0) / 2).ToString();
						max = DoubleTools.SmartRound(v1).ToString();
					}
					if (min == mid && mid == max)
					{
						this.v0.Text = string.Empty;
						this.v1.Text = string.Empty;
						this.v2.Text = max;
					}
					else
					{
						this.v0.Text = min;
						this.v1.Text = mid;
						this.v2.Text = max;
					}

					var val = DoubleTools.SmartRound(_dataSource[_dataSource.Count - 1].Value);
					text.Text = val.ToString();
					switch (_lastContent)
					{
						case RuntimeTrendContent.Current:
							textUnits.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MkAmps;
							break;
						case RuntimeTrendContent.Count:
							textUnits.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulsePerSec;
							break;
						case RuntimeTrendContent.Amp:
						case RuntimeTrendContent.AmpMax:
						case RuntimeTrendContent.AmpQ2:
							textUnits.Text = PulseUnitTools.GetUnits(_measurementType, _useNcls, _isUhf, false);
							break;
						case RuntimeTrendContent.Power:
							if (_isUhf)
							{
								textUnits.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MKWT;
							}
							else
							{
								textUnits.Text = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MWT;
							}
							break;
					}
				}
			}
		}

		private void ClearSource(double seconds)
		{
			lock (_lock)
			{
				var toRemove = _dataSource.Where(i => i.Key < DateTime.Now.Subtract(TimeSpan.FromSeconds(seconds))).ToArray();
				var keep = _dataSource.Except(toRemove).OrderBy(i => i.Key).ToArray();
				_dataSource.Clear();
				_dataSource.AddRange(keep);
			}
		}

		public void Clear()
		{
			lock (_lock)
			{
				_dataSource.Clear();
			}
		}

		private void OutDebugMessage(Exception exc)
		{
#if DEBUGCONSOLE
			Console.WriteLine(exc.Message);
			Console.WriteLine(exc.StackTrace);
#else
			Debug.WriteLine(exc.Message);
			Debug.WriteLine(exc.StackTrace);
#endif
		}
	}
}
