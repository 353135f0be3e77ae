/*
 * Event data holding the ValueGroup and MeasureInfo of a clicked point, both fixed at
 * construction.
 */
using Privilix.Portable.DataModel;
using System;


namespace Privilix.Portable
{
	public class PointClickEventArgs : EventArgs
	{
		public PointClickEventArgs(ValueGroup group, MeasureInfo measure)
		{
			Group = group;
			Measure = measure;
		}
		public ValueGroup Group { get; private set; }
		public MeasureInfo Measure { get; private set; }
	}
}
