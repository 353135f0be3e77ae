/*
 * Decides when the next periodic save is due, aligning save times to fixed minute steps counted
 * from local midnight.
 */
using System;

namespace RENVITOR.DataReader
{
	public class SaveTimeCounter
	{
		public object SaveLock { get; } = new object();
		public DateTime NextSaveTime { get; set; } = DateTime.MinValue;
		int _intervalMinutes = 0;
		public SaveTimeCounter(int interval = 15)
		{
			IntervalMinutes = interval;
		}

		public int IntervalMinutes
		{
			get => _intervalMinutes;
			set
			{
				if (_intervalMinutes == value)
					return;
				_intervalMinutes = value;
				NextSaveTime = NextFromNow(DateTime.Now, value);
			}
		}

		public static DateTime NextFromNow(DateTime now, int minuteInterval)
		{
			var time = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, now.Kind);
			// Steps forward from midnight until it reaches now. With now at 10:07 and a 15-minute
			// interval it returns 10:15, and with now exactly 10:15 it also returns 10:15.
			for (; time < now; time = time.AddMinutes(minuteInterval)) { }
			return time;
		}

		public bool IsTimeToSave(DateTime now, out DateTime saveTime)
		{
			saveTime = DateTime.MinValue;
			try
			{
				lock (SaveLock)
				{
					if (now > NextSaveTime)
					{
						// Hands back the slot that was passed, such as 10:15 on a tick at
						// 10:15:00.4, then schedules 10:30.
						saveTime = NextSaveTime;
						NextSaveTime = NextFromNow(now, IntervalMinutes);
						return true;
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
	}
}
