/*
 * Browses R2200 measurements, whose type-0 header block holds an stParameters record. A MeasType
 * of 0 marks an HF measurement, with per-channel PD parameters and pulse data in type-1 blocks
 * that go to a PdWrapper. Any other MeasType marks a TDR measurement, with an RFM header in type-2
 * blocks and a body in type-3 blocks. A worker task decodes that body into RFM packages for an
 * RFMControl. Saving the "showsettings" parameter opens the device's PD setup settings through the
 * configuration plugin on the sender's dispatcher, and every error on that path is swallowed.
 */
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.Configuration;
using JalvaRel.Data;
using JalvaRel.Data.R2200;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using netExtensionLib.Window;
using RENVITOR.Data.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Privilix.Portable.Plugins
{
	public class R2200Browser : BaseParamFeedbackPDAdd, IDeviceMeasureBrowser
	{
		public override string DeviceType
		{
			get
			{
				return "R2200";
			}
		}

		public override IDeviceSingleProgress GetSingleProgressHandler()
		{
			return new R2200SingleProgress();
		}

		/// <summary>
		/// Returns null when the measurement has no type-0 block, and ParseHeader and Sync read the
		/// header through this method.
		/// </summary>
		public static stParameters GetHeader(DeviceMeasurement measurement)
		{
			var hBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
			if (hBlock != null)
			{
				return hBlock.GetData().Deserialize<stParameters>();
			}
			return null;
		}

		public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
		{
			var rt = new MeasureHeaderParameters();

			var header = GetHeader(measurement);

			if (header != null)
			{
				// MeasType 0 is HF, and every other value is treated as TDR, so a TDR header gets
				// no parameters.
				if (header.MeasType == 0)
				{
					rt.MeasureType = MeasureType.HF;
					List<ushort> enabledChannels = new List<ushort>();

					// Nine channels are checked, and each enabled one adds seven parameters
					// labelled "Channel 1" to "Channel 9". EnabledChannels keeps the zero-based
					// indices.
					for (byte i = 0; i < 9; i++)
					{
						var str = string.Format("{0} {1}", Resources.Channel, i + 1);
						if (header.PDParameters.IsEnabled[i])
						{
							enabledChannels.Add(i);
							// The raw values are scaled here. PDI 235 gives 23.5, and Q02mV 2500
							// with sensitivity 4 gives 2.5 V and 10 in the charge unit. A trend of
							// 150 gives 1.5, and jumps pass through unchanged.
							rt.Parameters.Add(new NamedParameter(0, Resources.PDIHF, header.PDParameters.Param[i].PDI / 10.0, time, str, NamedParameterUnit.Power, i));
							rt.Parameters.Add(new NamedParameter(1, Resources.Q02HF, header.PDParameters.Param[i].Q02mV / 1000.0 * header.PDParameters.Param[i].ChannelSensitivity, time, str, NamedParameterUnit.Nanoculons, i));
							rt.Parameters.Add(new NamedParameter(2, Resources.Q02HFV, header.PDParameters.Param[i].Q02mV / 1000.0, time, str, NamedParameterUnit.Volts, i));
							rt.Parameters.Add(new NamedParameter(500, Resources.PDITrend, header.PDParameters.Param[i].PDI_t * 0.01, time, str, NamedParameterUnit.TrendYear, i));
							rt.Parameters.Add(new NamedParameter(501, Resources.Q02Trend, header.PDParameters.Param[i].Q02_t * 0.01, time, str, NamedParameterUnit.TrendYear, i));
							rt.Parameters.Add(new NamedParameter(600, Resources.PdiJump, header.PDParameters.Param[i].PDI_j, time, str, NamedParameterUnit.Percent, i));
							rt.Parameters.Add(new NamedParameter(601, Resources.AmpJump, header.PDParameters.Param[i].Q02_j, time, str, NamedParameterUnit.Percent, i));
						}
					}
					rt.EnabledChannels = enabledChannels.ToArray();
				}
				else
				{
					rt.MeasureType = MeasureType.TDR;
				}
			}
			else if (measurement.Blocks.Any(b => b.Type >= 0xFFFF))
			{
				rt.MeasureType = MeasureType.Settings;
			}

			return rt;
		}

		/// <summary>
		/// Returns false only when there is no type-0 block. An HF measurement with no type-1
		/// blocks still returns true but leaves parent unchanged.
		/// </summary>
		protected override bool ShowOverride(System.Windows.Controls.ContentControl parent, DeviceMeasurement measurement)
		{
			var hBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
			if (hBlock != null)
			{
				var header = hBlock.GetData().Deserialize<stParameters>();
				if (header.MeasType == 0)
				{
					var data = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
					if (data.Any())
					{
						var device = this.GetSignals(DeviceType, hBlock.GetData(), data, null, null, null, measurement);
						// The result provider and the PD settings are configured before the
						// PdWrapper is created and given the pulses.
						PdExpertResultProvider.ChangeProvider<PdExpertFileResultProvider>();

						PdSettingsManager.Configure();
						PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);
						var ctrl = new PdWrapper { CanSaveShift = true };
						ctrl.AppendPulses(device, measurement.Time, this.DeviceType);
						parent.Content = ctrl;
					}
				}
				else
				{
					// The schematic root and the busy control are set on the calling thread, and
					// the slow decoding runs in ShowRfmAsync on a task.
					LocationShematicDatabase.Root = measurement.ParentFolder.GetFullPath();
					var ctrl = new RFMControl { IsBusy = true };
					parent.Content = ctrl;
					Task.Factory.StartNew(ShowRfmAsync, new Tuple<RFMControl, DeviceMeasurement, ContentControl>(ctrl, measurement, parent));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs on a worker thread with a tuple of the control, the measurement and the parent. If
		/// the type-2 or type-3 block is missing, it returns without touching the control.
		/// </summary>
		void ShowRfmAsync(object state)
		{
			var args = state as Tuple<RFMControl, DeviceMeasurement, ContentControl>;
			if (args == null) return;

			try
			{
				var headerBlock = args.Item2.Blocks.FirstOrDefault(b => b.Type == 2);
				var bodyBlock = args.Item2.Blocks.FirstOrDefault(b => b.Type == 3);

				if (headerBlock == null || bodyBlock == null) return;

				var body = bodyBlock.GetData();
				var header = headerBlock.GetData().Deserialize<stParamsRFM>();

				var rfm = new RFMPointData
				{
					Freq = header.Freq,
					RfmPointCount = (int)header.SizeRFM,
					Sens = header.ChannelSensitivity,
				};

				// Holds CountRFM packages of SizeRFM 16-bit samples each, laid end to end.
				var allData = new Int16[header.CountRFM * header.SizeRFM];
				byte[] rd;
				var startRes = 0;
				byte[] init = null;
				using (MemoryStream ms = new MemoryStream(body))
				{
					ms.Position = 0;
					using (var joinedStream = new MemoryStream())
					{
						// The body is read as CountBlocks consecutive chunks of BlockRFMLen[num]
						// bytes, and a TypeBlock above 0 marks a deflate-compressed chunk. Chunk 0
						// becomes init, which holds two bytes per package, and the rest are joined
						// as sample bytes.
						for (int num = 0; num < header.CountBlocks; num++)
						{
							rd = new byte[header.BlockRFMLen[num]];
							ms.Read(rd, 0, rd.Length);
							if (header.TypeBlock[num] > 0)
								rd = CompressionUtils.DecompressDeflateStream(rd);
							if (num > 0)
							{
								joinedStream.Write(rd, 0, rd.Length);
							}
							else
							{
								init = rd;
							}
						}
						var data = joinedStream.ToArray();
						// Copies the raw bytes into the Int16 array, so every two bytes become one
						// sample.
						Buffer.BlockCopy(data, 0, allData, 0, data.Length);
					}
				}

				var maxOfAllAmp = double.MinValue;
				startRes = 0;
				for (int i = 0; i < (int)header.CountRFM; i++)
				{
					// The second init byte counts 7.5° steps from 3.75°, so 3 gives 26.25°. The
					// measured and channel phase shifts are then subtracted, and a result of -30
					// is wrapped to 330.
					var phase = 3.75 + init[i * 2 + 1] * 7.5;
					var phMt = header.PhShift;
					var phTr = ComplexPulseTools.ToShift((ChannelPhase)header.CHPhase);
					var rp = new RfmPackage
					{
						Sin = init[i * 2],
						Phase = (float)((phase - phMt - phTr) % 360.0)
					};
					if (rp.Phase < 0)
						rp.Phase += 360;
					rp.Points = new RfmPoint[(int)header.SizeRFM];
					// The peak is reset for each package, so the amplitude threshold is set per
					// package.
					maxOfAllAmp = Double.MinValue;
					for (int k = 0; k < (int)header.SizeRFM; k++)
					{
						// ModeKu is always 1 here, which selects the 3.4 factor in GetKu.
						var point = ADCPointToVolt(allData[startRes + k], 1, header.BegShiftDbKu, header.KoefUsil);
						// Points are spaced 10 units apart on the X axis.
						rp.Points[k] = new RfmPoint(k * 10, point);
						maxOfAllAmp = Math.Max(Math.Abs((float)(point)), maxOfAllAmp);
					}
					// Amp is the first sample whose magnitude reaches 70% of the package peak,
					// with its sign kept. A peak of 2.0 gives a threshold of 1.4.
					maxOfAllAmp *= 0.7;
					for (int k = 0; k < (int)header.SizeRFM; k++)
					{
						if (Math.Abs(rp.Points[k].Y) >= maxOfAllAmp)
						{
							rp.Amp = rp.Points[k].Y;
							break;
						}
					}
					// Moves to the first sample of the next package.
					startRes += (int)header.SizeRFM;
					rfm.Packages.Add(rp);
				}
				args.Item1.UpdateAsync(rfm);
				Console.Write(header);
			}
			catch (Exception e)
			{
				// The error is handled on the control's dispatcher, which clears the busy state
				// and puts a void block with the message into the parent.
				args.Item1.Dispatcher.BeginInvoke(new Action<Exception, Tuple<RFMControl, DeviceMeasurement, ContentControl>>((e2, a) =>
				{
					args.Item1.IsBusy = false;
					BaseParamFeedbackPDAdd.AddVoidBlock(args.Item3, e2.Message);
				}), e, args);
			}
		}

		/// <summary>
		/// With ModeKu 1, begDb 0 and Ku 20, the factor is 3.4 / 10 = 0.34. A code of 1000 then
		/// gives 0.0004884005 * 1000 * 0.34 / 2 ≈ 0.083.
		/// </summary>
		float ADCPointToVolt(short Point, byte ModeKu, float begDb, int Ku)
		{
			float koefKu = GetKu(ModeKu, begDb, Ku); // Получаем коэффициент усиления
			return 0.0004884005f * Point * koefKu / 2f; // Преобразуем код АЦП в напряжение сигнала на выходе
		}

		#region Вспомогательный метод для выполнения пересчета кода АЦП в реальный сигнал
		/// <summary>
		/// ModeKu 0 with beg_db 10 and Ku 10 gives 1 / 10^(20/20) * 1 = 0.1.
		/// </summary>
		float GetKu(byte ModeKu, float beg_db, int Ku)
		{
			float sens_Ku;
			// Тут все просто:
			// Проверяем какое значение усиления было установлено
			if (ModeKu == 0)
			{
				// Если широкополосный канал, то коэффициент усиления фиксирован и
				// равен единице
				sens_Ku = 1;
			}
			else
			{
				// Если узкополосный канал, то коэффициент усиления фиксирован и
				// составляет 3.4
				sens_Ku = (float)3.4;
			}

			// Тут уже сложнее
			// Пересчитываем из децибел в ампликтуду сигнала:
			// A = A0 * 10^(L/20)
			// Где A0 - начальная амплитуда сигнала
			// L - логарифмическое отношение амплитуды сигнала на выходе и входе
			// A - амплитуда сигнала на выходе.
			// Подробнее: http://ru.wikipedia.org/wiki/%C4%E5%F6%E8%E1%E5%EB%EB
			// Соответственно:
			// 1. Переводим дБ в усиление амплитуды сигнала
			// а0 = a / a1 = 1 / 10^(L/20)
			// Где a1 - амплитудное значение сигнала выбранного диапазона
			// а0 - коэффициент передачи сигнала
			// L - логарифмическое отношение амплитуды сигнала на выходе и входе
			// 2. Вычислим значение амплитуды сигнала на входе
			// a0 = 1 / 10 ^ ((begdb + Ku) / 20) //Вычисляем коэффициент
			// a = a0 * sens_Ku
			// После этих действий мы получили коэффициетнт усиления аналогового сигнала
			return 1f / (float)Math.Pow(10.0, (beg_db + Ku) / 20.0) * sens_Ku;
		}

		#endregion

		/// <summary>
		/// The base save always runs first. The key match ignores case, and any error while opening
		/// the settings is swallowed so it cannot affect the save.
		/// </summary>
		public override void SaveParameter(MeasureInfo measurement, string key, string value, object sender)
		{
			base.SaveParameter(measurement, key, value, sender);

			try
			{
				if (key.ToLowerInvariant() == "showsettings")
				{
					ShowPdSetupInfo(sender, measurement);
				}
			}
			catch
			{
				// Не влияет на работу!
			}
		}

		/// <summary>
		/// Only a sender that is a DependencyObject opens the settings, and Sync is queued on that
		/// sender's dispatcher.
		/// </summary>
		private void ShowPdSetupInfo(object state, MeasureInfo info)
		{
			try
			{
				var dObj = state as DependencyObject;
				if (dObj == null)
				{
					return;
				}
				
				dObj.Dispatcher.BeginInvoke(new Action<MeasureInfo, DependencyObject>(Sync), info, dObj);
			}
			catch
			{
				// Не влияет на работу!
			}
		}

		/// <summary>
		/// Returns silently when the element has no window. The header is reloaded from the stored
		/// measurement, and its PD setup block is serialized for the plugin.
		/// </summary>
		void Sync(MeasureInfo info, DependencyObject dObj)
		{
			try
			{
				var wnd = Window.GetWindow(dObj);
				if (wnd == null)
				{
					return;
				}

				var header = GetHeader(Privilix.Portable.DataModel.DeviceMeasurement.Load(info));
				var data = header.PDParameters.PDSetupInfo.Serialize<stPDSetupInfo>();

				var hwnd = new WindowInteropHelper(wnd).Handle;
				// The list of this process's windows is captured before the plugin calls and
				// passed to the background task that sets up the external window.
				var windows = netExtensionLib.Window.Win32WindowTools.List_Windows_By_PID(Process.GetCurrentProcess().Id);
				Task.Factory.StartNew(() =>
				{
					try
					{
						ConfigWindow.SetupExternalWindow(wnd, hwnd, null, info.Parent, windows);
					}
					catch
					{
						// не критическая ошибка, пропускаем...
					}
				});

				using (new EnableThemingInScope(true))
				{
					// The main window handle is passed to the plugin before it is asked to show
					// the settings.
					JalvaRel.Configuration.Plugins.SerupIhm.Invoke("SetMainForm", Thread.CurrentThread.CurrentUICulture, hwnd);
					JalvaRel.Configuration.Plugins.SerupIhm.Invoke("ShowR2200MeasurementSettings", Thread.CurrentThread.CurrentUICulture, data);
				}
			}
			catch
			{
				// Не влияет на работу!
			}
		}

		/// <summary>
		/// Only IPdDevice&lt;IComplexPulse&gt; is served, for an HF measurement that has type-1
		/// blocks, and every other case returns default(T).
		/// </summary>
		public override T GetData<T>(DeviceMeasurement measurement)
		{
			if (typeof(T) == typeof(IPdDevice<IComplexPulse>))
			{
				var hBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
				if (hBlock != null)
				{
					var header = hBlock.GetData().Deserialize<stParameters>();
					if (header.MeasType == 0)
					{
						var data = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
						if (data.Any())
						{
							return (T)(object)this.GetSignals(DeviceType, hBlock.GetData(), data, null, null, null, measurement);
						}
					}
				}
			}

			return default(T);
		}

		/// <summary>
		/// Returns true only when the shown content is an AcousticPdControl and both infos are of
		/// the Acoustyc type.
		/// </summary>
		public override bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content)
		{
			if (content is AcousticPdControl == false)
			{
				return false;
			}

			if (oldInfo == null || newInfo == null)
			{
				return false;
			}

			return oldInfo.Type == newInfo.Type && oldInfo.Type == MeasureType.Acoustyc;
		}

		/// <summary>
		/// Only HF, TDR and HFUHF measurements can be added.
		/// </summary>
		public override bool CanAddMeasureType(MeasureType type)
		{
			switch (type)
			{
				case MeasureType.HF:
				case MeasureType.TDR:
				case MeasureType.HFUHF:
					{
						return true;
					}
				default:
					{
						return false;
					}
			}
		}

		/// <summary>
		/// Only these three actions are allowed, and the base class is never asked.
		/// </summary>
		public override bool SupportsAction(DeviceAction mode)
		{
			switch (mode)
			{
				case DeviceAction.MOnline:
				case DeviceAction.CPDLocation:
				case DeviceAction.APDExport:
					return true;
			}
			return false;
		}
	}
}
