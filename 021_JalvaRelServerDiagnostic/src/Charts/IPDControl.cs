/*
 * Internal contract for a chart that shows one PdChannel of complex pulses. It is configured
 * through amplitude and count ranges, a PRPDMode, scale and unit flags, and an untyped
 * ItemsSource. It inherits the channel-phase event and adds Done and ZoomNeeded notifications.
 */
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
	internal interface IPDControl : IChannelPhaseChanged
	{
		PdChannel<IComplexPulse> SourceChannel { get; set; }
		double Max { get; set; }
		double MaxCount { get; set; }
		double MinCount { get; set; }
		double Min { get; set; }
		string Text { get; set; }
		double PointSize { get; set; }
		PRPDMode Mode { get; set; }
		bool Delayed { get; set; }
		bool IsUHf { get; set; }
		bool IsAmplitudeInNc { get; set; }
		bool IsCommonScale { get; set; }
		bool PreferLogarithmicScale { get; set; }
		double? FixedMaxPPS { get; set; }
		bool DisablePdiCalcilation { get; set; }

		event System.EventHandler Done;
		event System.EventHandler ZoomNeeded;

		object ItemsSource { get; set; }

	}
}
