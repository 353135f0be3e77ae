/*
 * Shifts timestamps between database time and a device clock, given as an hour offset, using the
 * server's current local UTC offset.
 */
using System;

namespace JalvaRel.Server
{
	public static class Extension
	{
		private static readonly DateTime minDate = new DateTime(2001, 01, 01);
		
		public static DateTime ToDeviceTime(this DateTime dbTime, double offset)
		{
			if (offset == 0) {
				return dbTime < minDate ? minDate : dbTime;
			}
			var offsetSpan = TimeSpan.FromHours(offset);
			var localOffsetSpan = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			// With an offset of 3 and a local offset of +1 hour, two hours are added. Results
			// earlier than minDate are clamped to minDate.
			var value = dbTime.Add(offsetSpan - localOffsetSpan);
			return value < minDate ? minDate : value;
		}

		public static DateTime ToDbTime(this DateTime deviceTime, double offset)
		{
			if (offset == 0) return deviceTime;
			
			var offsetSpan = TimeSpan.FromHours(offset);
			var localOffsetSpan = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			return deviceTime.Add(localOffsetSpan - offsetSpan);
		}
	}
}
