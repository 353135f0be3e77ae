/*
 * Keeps a process-wide list of device ids that are locked against reading; each lock expires ten
 * minutes after it is taken. WaitMany adds locks, Release drops them, and MainMonitoringServer
 * checks IsLocked before each read. All access goes through one monitor, and errors are logged
 * instead of thrown. Expired entries are purged lazily during a release, at most once every thirty
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server
{
	internal sealed class DeviceReadLock
	{
		private static readonly DeviceReadLock factory = new DeviceReadLock();
		internal static DeviceReadLock Factory => factory; 
		
		private readonly object _lock = new object();
		private DateTime _lastCheck = DateTime.Now;
		private readonly List<DeviceLock> _lockItems = new List<DeviceLock>();

		private static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write(exc.Message, ServerLogType.DeviceReadLock, ServerLogGroup.Error);
		}
		
        public void WaitMany(IEnumerable<long> devices)
        {
            lock (_lock) {
                try {
                    // Dropping the existing locks first keeps one entry per id, so a repeated call
                    // renews the ten-minute window. Release takes the same monitor again, which
                    // the owning thread may do.
                    Release(devices);
                    _lockItems.AddRange(devices.Select(d => new DeviceLock(d)));
                } catch (Exception ex) {
                    OutDebugMessage(ex);
                }
            }
        }
        
		public bool IsLocked(long id)
		{
			lock (_lock) {
				// Expired entries still in the list are ignored, so a lock stops counting after
				// ten minutes even before Check removes it.
				return _lockItems.Where(i => !i.IsExpired).Any(i => i.Id == id);
			}
		}

		public void Release(IEnumerable<long> devices)
		{
			lock (_lock)
            {
				try {
					foreach (var item in devices.Join(_lockItems, a => a, b => b.Id, (a, b) => b).ToArray()) {
						_lockItems.Remove(item);
					}					

					Check();
                } catch (Exception ex) {
                    OutDebugMessage(ex);
                }
			}
		}

		public void Release()
		{
			lock (_lock)
			{
				try {
					_lockItems.Clear();
					
					Check();
				} catch (Exception ex) {
					OutDebugMessage(ex);
				}
			}
		}

		private void Check()
		{
			if ((DateTime.Now - _lastCheck).TotalSeconds > 30.0) {
				try {
					foreach (var item in _lockItems.Where(i => i.IsExpired).ToArray()) {
						_lockItems.Remove(item);
					}
				} finally {
					// Set in finally so that a failed purge still waits another thirty seconds
					// before the next attempt.
					_lastCheck = DateTime.Now;
				}
			}
		}
	}

	internal class DeviceLock
	{
		private static readonly TimeSpan LOCKSPAN = TimeSpan.FromMinutes(10);

		public DeviceLock(long id)
		{
			Id = id;
		}
		
		public long Id { get; private set; }

		public bool IsExpired => DateTime.Now - _lockTime > LOCKSPAN;

		public DateTime LockTime => _lockTime;

		private readonly DateTime _lockTime = DateTime.Now;
	}
}
