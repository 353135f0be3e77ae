/*
 * Defines a disposable cable control that raises PropertyChanged, plus two callback types: one
 * passes a WPF ProjectionCamera and one passes a RuntimeAction. Callers set its state through
 * properties: line length and settings, sensor position, an amplitude range, pulse data and
 * channel names. RfmControlType is get-only, so callers cannot assign it.
 */
using System;
using JalvaRel.Data;
using System.ComponentModel;
using System.Collections.Generic;
using JalvaRel.CommonObjects;
using System.Windows.Media.Media3D;
using JalvaRel.Data.PdDisplay;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public delegate void CameraChangedEventHandler(object sender, ProjectionCamera camera);
	public delegate void ActionNeededEventHandler(object sender, RuntimeAction e);

	public interface ICableControl : IDisposable, INotifyPropertyChanged
	{

		double LineLenght { get; set; }
		List<DistObject> LineSettings { get; set; }
		/// <summary>
		/// Nullable, so a control can hold no device id.
		/// </summary>
		long?            DeviceId     { get; set; }

		double SensorPosition { get; set; }

		double MinAmp { get; set; }
		double MaxAmp { get; set; }

		double ShortFactor { get; set; }

		bool IsAmplitudeInNc { get; set; }

		IPdDevice<IComplexPulse> AllData { get; set; }

		Dictionary<int,string> ChannelNames { get; set; }

		RfmControlType RfmControlType { get;}

		LineSettingsSummary SettingsSummary { get; set; }
	}
}
