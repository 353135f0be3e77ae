/*
 * Handles "VMD-10" measurements by reading their blocks: a type-0 block holds a compressed
 * ComplexHeader and a type-1 block a compressed stPDMeasurementFull. Header measurement type 5
 * splits the paths. GetSignals handles only type 5, turning block 1 into a channel collection,
 * while ShowOverride handles every other type by showing a VMDElDiel built from the header.
 * ParseHeader turns the header into a MeasureHeaderParameters with a MeasureType and named
 * per-channel values.
 */
using JalvaRel.Data;
using JalvaRel.Data.VMD10;
using JalvaRel.Plugins;
using JalvaRel.Plugins.Vmd;
using Privilix.Portable.DataModel;
using netExtensionLib.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Privilix.Portable.Properties;


namespace Privilix.Portable.Plugins
{
	public class VMDBrowser : BaseParamFeedbackPDAdd
	{
		public override string DeviceType
		{
			get { return "VMD-10"; }
		}

		/// <summary>
		/// Only the HF, UHF and HFUHF measure types can be added.
		/// </summary>
		public override bool CanAddMeasureType(Privilix.Portable.DataModel.MeasureType type)
		{
			switch (type)
			{
				case MeasureType.HF:
				case MeasureType.UHF:
				case MeasureType.HFUHF:
					return true;
			}
			return false;
		}

		private readonly object _addLock = new object();

		/// <summary>
		/// Returns null when the header is missing, its type is not 5, or there is no type-1 block.
		/// Otherwise the decompressed block is converted, passed with the measurement to
		/// ParseCustomBlock, and returned.
		/// </summary>
		public override IPdDevice<IComplexPulse> GetSignals(string deviceType, byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, DeviceMeasurement measurement, List<SignalHandlerDataBlock> otherBlocks = null)
		{
			ComplexHeader fullHeader = GetHeader(measurement);
			if (fullHeader == null)
				return null;
			if (fullHeader.Header.Meas.RegParameters.MeasurementType != 5)
				return null;

			var ch = measurement.Blocks.FirstOrDefault(b => b.Type == 1);
			if (ch == null)
				return null;
            var fullMes = netExtensionLib.Compression.Compressor.DecompressDesrialize(ch.GetData()) as stPDMeasurementFull;
			var pdc = PdDataConverter.GetPdChannelCollection(fullMes);
			ParseCustomBlock(pdc, measurement);
			return pdc;
		}

		/// <summary>
		/// Returns null when there is no type-0 block or it does not deserialize to a
		/// ComplexHeader.
		/// </summary>
		public static ComplexHeader GetHeader(DeviceMeasurement measurement)
		{
			var header = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
			return header == null ? null : Compressor.DecompressDesrialize(header.GetData()) as ComplexHeader;
		}

		protected override bool ShowOverride(ContentControl parent, DeviceMeasurement measurement)
		{
			var header = GetHeader(measurement);

			// Type 5 is left to the signal path, so no view is shown for it.
			if (header == null || header.Header.Meas.RegParameters.MeasurementType == 5)
				return false;
			parent.Content = new VMDElDiel {Header = header};
			return true;
		}

		public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
		{
			MeasureHeaderParameters res = new MeasureHeaderParameters();
			var header = GetHeader(measurement);
			if (header == null)
				return res;

			// Types not listed here leave MeasureType at its default and add no parameters.
			switch ((MType) header.Header.Meas.RegParameters.MeasurementType)
			{
				case MType.ElectricLong:
				case MType.Electric:
					res.MeasureType = MeasureType.EL;
					break;
				case MType.Rel:
					res.MeasureType = MeasureType.DIEL;
					// Each of three channels, labelled from 1, gets an angle (id 1000) and a
					// current (id 1001) from the TrSide arrays.
					for (int l = 0; l < 3; l++)
					{
						string channel = string.Format("{0} {1}", Resources.Channel, l + 1);
						res.Parameters.Add(new NamedParameter(1000, Resources.DIEL_Angle, header.Results.TrSide.AngleMinus[l], time, channel,
							NamedParameterUnit.None, short.MinValue));
						res.Parameters.Add(new NamedParameter(1001, Resources.DIEL_Current, header.Results.TrSide.CurrentAmplitudemA[l], time, channel,
							NamedParameterUnit.None, short.MinValue));
					}
					break;
				case MType.CommonDielectric:
				case MType.C:
				case MType.R:
					res.MeasureType = MeasureType.DIEL;
					break;
				case MType.PD:
					int HFCount = 0;
					int UHFCount = 0;
					List<ushort> channels = new List<ushort>();
					// Checks six channels and skips disabled ones. PDSource 0 or 2 counts as HF,
					// giving PDI divided by 10, Q02mV divided by 1000, and that value times
					// ChannelSensitivity. Other sources count as UHF, with raw PDI and Q02mV.
					for (byte i = 0; i < 6; i++)
					{
						string channel = string.Format("{0} {1}", Resources.Channel, i+1);
						if (!header.Pd.PDParameters.Channels[i])
							continue;
						channels.Add(i);
						if (header.Pd.PDParameters.Param[i].PDSource == 0 || header.Pd.PDParameters.Param[i].PDSource == 2)
						{
							HFCount++;
							res.Parameters.Add(new NamedParameter(0, Resources.PDIHF, header.Pd.PDParameters.Param[i].PDI/10.0, time, channel,
								NamedParameterUnit.None, i));
							res.Parameters.Add(new NamedParameter(1, Resources.Q02HF, header.Pd.PDParameters.Param[i].Q02mV/1000.0 * header.Pd.PDParameters.Param[i].ChannelSensitivity, time,
								channel, NamedParameterUnit.None, i));
							res.Parameters.Add(new NamedParameter(2, Resources.Q02HFV, header.Pd.PDParameters.Param[i].Q02mV/1000.0, time, channel,
								NamedParameterUnit.None, i));
						}
						else
						{
							UHFCount++;
							res.Parameters.Add(new NamedParameter(100, Resources.PDIUHF, header.Pd.PDParameters.Param[i].PDI, time, channel, NamedParameterUnit.None, i));
							res.Parameters.Add(new NamedParameter(101, Resources.Q02UHF, header.Pd.PDParameters.Param[i].Q02mV, time, channel,
								NamedParameterUnit.None, i));
						}
					}
					res.EnabledChannels = channels.ToArray();
					// A mix of channel kinds, or no enabled channel at all, gives HFUHF.
					if (HFCount > 0 && UHFCount == 0)
						res.MeasureType = MeasureType.HF;
					else if(UHFCount > 0 && HFCount == 0)
						res.MeasureType = MeasureType.UHF;
					else
						res.MeasureType = MeasureType.HFUHF;

					break;
			}
			return res;
		}

		/// <summary>
		/// No typed data is provided; every call returns the default of T.
		/// </summary>
		public override T GetData<T>(DeviceMeasurement measurement)
		{
			return default(T);
		}

		public override bool SupportsAction(DeviceAction mode)
		{
			// Only APDExport is supported.
			return mode == DeviceAction.APDExport;
		}
	}
}
