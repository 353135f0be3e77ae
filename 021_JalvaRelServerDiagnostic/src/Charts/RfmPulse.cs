/*
 * Holds one pulse's amplitude, phase, arrival time and sample points, and its static helpers turn
 * RFM point data into a one-channel pulse collection. Convert finds peaks in each package's
 * samples, makes one pulse per peak, and copies that peak's samples into the pulse. The Phase
 * getter adds AdditionalShift through ShiftPhase. Most IPulseSource members return fixed
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public class RfmPulse : IComplexPulse, IPulseSource
	{
		#region Fields
		private double _toa;
		private float _phase, _amp;
		private double _additionalShift;


		private FilterState _filterState = FilterState.IS_VALID;
		private List<ADCPoint> _points = new List<ADCPoint>();

		#endregion

		#region .ctor
		public RfmPulse(IPdChannel<IComplexPulse> owner, float amp, float phase, double toa)
		{
			Owner = owner;
			_amp = amp;
			_phase = phase;
			_toa = toa;
		} 
		#endregion

		#region Functions

		/// <summary>
		/// Changes the caller's array in place, turning each value into its absolute deviation from
		/// the mean. Peaks at or below 10% of the largest deviation are dropped. It runs lazily, so
		/// both steps happen on first enumeration. Example: {1,3,1,5} has mean 2.5 and becomes
		/// {1.5,0.5,1.5,2.5}, giving a threshold of 0.25.
		/// </summary>
		public static IEnumerable<int> FindPeaksAbs(double[] values, int rangeOfPeaks)
		{
			var avg = values.Average();
			var max = double.MinValue;

			for (var i = 0; i < values.Length; i++)
			{
				values[i] -= avg;
				if (values[i] < 0) values[i] *= -1;
				max = Math.Max(values[i], max);
			}

			max *= 0.1;

			var peaks = FindPeaks(values, rangeOfPeaks);
			foreach (var peak in peaks)
				if (values[peak] > max) yield return peak;
		}
		/// <summary>
		/// An index is a peak when it equals the maximum of a rangeOfPeaks-wide window starting at
		/// i minus half the range, or at 0 near the start. Ties and plateaus yield several indices,
		/// and a range of 0 yields none.
		/// </summary>
		public static List<int> FindPeaks(double[] values, int rangeOfPeaks)
		{
			var result = new List<int>();
			for (var i = 0; i < values.Length; i++)
			{
				var value = values[i];
				var neighbours = (IEnumerable<double>)values;
				var rIndex = rangeOfPeaks / 2;
				if (i > rIndex) neighbours = neighbours.Skip(i - rIndex);
				neighbours = neighbours.Take(rangeOfPeaks);
				if (neighbours.Count() > 0 && value == neighbours.Max()) result.Add(i);
			}
			return result;
		}

		/// <summary>
		/// Linear map clamped to [minScale, maxScale]; when max equals min the result is NaN or
		/// infinite, so minScale is returned. Example: 5 in 0..10 mapped to 0..100 gives 50.
		/// </summary>
		internal static double Scale(double value, double min, double max, double minScale, double maxScale)
		{
			var result = minScale + (value - min) / (max - min) * (maxScale - minScale);

			if (double.IsNaN(result) || double.IsInfinity(result)) return minScale;
			if (result < minScale) return minScale;
			if (result > maxScale) return maxScale;

			return result;
		}

		public static PdChannelCollection<IComplexPulse> Convert(RFMPointData rfm)
		{
			var result = new PdChannelCollection<IComplexPulse>
			{
				Period = 1d / rfm.Freq
			};
			var channel = new PdChannel<IComplexPulse>(0, result) { IsEnabled = true, IsHF = true, Sens = rfm.Sens };

			// Period converted to nanoseconds.
			var sinToNs = result.Period * Math.Pow(10, 9);
			var mm = Math.Pow(10, 6);
			var phase = 0.0;
			var p = 0;
			foreach (var package in rfm.Packages.ToArray())
			{
				var peaks = FindPeaksAbs(package.Points.Select(i => (double)i.Y).ToArray(), 5).ToArray();
				var sin = package.Sin * sinToNs;
				for (var i = 0; i < peaks.Length; i++)
				{
					// p counts pulses across all packages, so the offset runs from -3.75 up to
					// 3.75 (p=8 gives -3.25). C# remainder keeps negative results negative.
					phase = (package.Phase + ((p++ % 7.5) - 3.75)) % 360;
					var rp = new RfmPulse(channel, package.Points[peaks[i]].Y, (float)phase, (peaks[i] * 10 + sin) / mm);
					channel.Add(rp);
					var num = 0;
					// Samples run up to the next peak, and the last peak takes at most 100
					// samples.
					if (i < peaks.Length - 1) num = peaks[i + 1] - peaks[i];
					else num = Math.Min(package.Points.Length - peaks[i], 100);
					for (var j = peaks[i]; j < peaks[i] + num; j++)
					{
						rp.Points.Add(new ADCPoint { Y = package.Points[j].Y });
					}
				}
			}

			result.Add(0, channel);

			return result;
		} 
		#endregion

		#region IComplexPulse Members

		public IPdChannel<IComplexPulse> Owner { get; set; }

		public double ActualAmplitude
		{
			get { return _amp; }
		}

		public double ActualTimeOfArrival
		{
			get { return _toa; }
		}

		public double AdditionalShift
		{
			get { return _additionalShift; }
			set
			{
				_additionalShift = value;
			}
		}

		public double Phase
		{
			get
			{
				return this.ShiftPhase(_phase, _additionalShift);
			}
			set
			{
				_phase = (float)value;
			}
		}

		#endregion

		#region IPulseSource Members


		public short PosAmpl
		{
			get { return 0; }
		}

		public short NegAmpl
		{
			get { return 0; }
		}

		public ushort Polarity
		{
			get { return 0; }
		}

		public ushort PDChannel
		{
			get { return 1; }
		}

		public float PosFreq
		{
			get { return 0; }
		}

		public float NegFreq
		{
			get { return 0; }
		}

		public float TimeDelay
		{
			get { return 0; }
		}

		public float Duration
		{
			get { return 0; }
		}

		public ushort TriggerDelayHF
		{
			get { return 0; }
		}

		public ushort TriggerDelayUHF
		{
			get { return 0; }
		}

		public double TimeOfArrival
		{
			get { return _toa; }
		}

		public FilterState FilterState
		{
			get { return _filterState; }
			set
			{
				_filterState = value;
			}
		}

		public List<ADCPoint> Points
		{
			get
			{
				return _points;
			}
			set
			{
				_points = value;
			}
		}

		#endregion
	}
}
