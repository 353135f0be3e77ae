/*
 * Event data holding a measurement and the Min and Max DateTime bounds of a selected range, all
 * set once by the constructor.
 */
using Privilix.Portable.DataModel;
using System;

namespace Privilix.Portable
{
	public class RengeSelectedEventArgs : EventArgs
	{
		public RengeSelectedEventArgs(MeasureInfo measure, DateTime min, DateTime max)
		{
			Measure = measure;
			Min = min;
			Max = max;
		}
		public MeasureInfo Measure { get; private set; }
		public DateTime Min { get; private set; }
		public DateTime Max { get; private set; }
	}
}
