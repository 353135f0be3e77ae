/*
 * Browses measurements from the DALNORIO device on top of GisDMBrowser, with a single channel,
 * matrix block type 0 and six device actions switched off. ParseHeader reads the type-0 block as a
 * TransportMatrix and reports two UHF parameters from its header. With no such block, any block of
 * type 0xFFFF or above marks the measurement as Settings, and otherwise the result keeps its
 * default type and no parameters.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.DataModel;
using DeviceMeasurement = Privilix.Portable.DataModel.DeviceMeasurement;
using Privilix.Portable.Properties;
using System;
using System.Linq;
using System.Windows.Controls;

namespace Privilix.Portable.Plugins
{
	public class DALNORIOBrowser : GisDMBrowser
	{
		public override string DeviceType
		{
			get
			{
				return "DALNORIO";
			}
		}

		/// <summary>
		/// Each listed action is refused here, and every other action is left to GisDMBrowser.
		/// </summary>
		public override bool SupportsAction(DeviceAction mode)
		{
			switch (mode)
			{
				case DeviceAction.CPDLocation:
				case DeviceAction.OnlineTest:
				case DeviceAction.MOnline:
				case DeviceAction.BaseRfm:
				case DeviceAction.ChannelSwitchOnSingleMeasurement:
				case DeviceAction.FolderJoinCDM:
					{
						return false;
					}
			}
			return base.SupportsAction(mode);
		}

		protected override int MaxChannelNumber
		{
			get
			{
				return 1;
			}
		}
		
		public override int MatrixBlockType
		{
			get
			{
				return 0;
			}
		}

		public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
		{
			var rt = new MeasureHeaderParameters();

			// Only the first type-0 block is read, and any later one is ignored.
			var hBlock = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
			if (hBlock != null)
			{
				var header = TransportMatrix.Parse(hBlock.GetData());
				rt.MeasureType = MeasureType.UHF;
				// Both parameters carry no unit and short.MinValue in place of a channel index,
				// with ids 100 and 101.
				rt.Parameters.Add(new NamedParameter(100, Resources.PDIUHF, (header.Header.PDI), time, string.Empty, NamedParameterUnit.None, short.MinValue));
				rt.Parameters.Add(new NamedParameter(101, Resources.Q02UHF, (header.Header.Q02), time, string.Empty, NamedParameterUnit.None, short.MinValue));
			}
			else if (measurement.Blocks.Any(b => b.Type >= 0xFFFF))
			{
				rt.MeasureType = MeasureType.Settings;
			}

			return rt;
		}
	}
}
