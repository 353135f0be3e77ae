/*
 * Formats date-time axis labels on two lines, with the short date above the long time.
 */
using OxyPlot.Axes;
using System;

namespace Privilix.Portable
{
	public class CustomDateTimeAxis : DateTimeAxis
	{
		protected override string FormatValueOverride(double x)
		{
			var dateTime = ToDateTime(x);
			return string.Format("{0}{1}{2}", dateTime.ToShortDateString(), Environment.NewLine, dateTime.ToLongTimeString());
		}
	}
}
