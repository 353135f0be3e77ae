/*
 * Stores device diagnostic log entries through SqlCommands. At most about once an hour, it deletes
 * entries older than LogSpan on a background task. AddLogEntry appends the entries and decides
 * whether to start Cleanup. Cleanup checks again under a lock, so overlapping starts delete only
 * once.
 */
using System;
using System.Threading.Tasks;

namespace JalvaRel.Server.DB
{
    public class SysLogDevice
    {
        public void AddLogEntry(SysLogDeviceEntry[] items)
        {
            try
            {
                // A depth of zero or less turns device logging off entirely.
                if (ServerVariables.Factory.DiagnosticLogDepth <= 0) return;

                SqlCommands.AppendLogMessages(items);

                // This is also true on the first call, because lastClearTime starts at
                // DateTime.MinValue.
                if (!isProcessing && TimeToCleanup()) //прибраться нужно только в случае, если он никем не обрабатывается
                {
                    Task.Factory.StartNew(Cleanup);
                }

            }
            catch (Exception)
            {
            }
        }

        private void Cleanup()
        {
            lock (lock_)
            {
                isProcessing = true;
                try
                {
                    // Checked again inside the lock: a second task queued before the first one
                    // finished finds lastClearTime fresh and does nothing.
                    if (TimeToCleanup())
                    {
                        lastClearTime = DateTime.Now;
                        SqlCommands.ClearSysLogDevice(DateTime.Now.Subtract(LogSpan));
                    }
                }
                catch
                {

                }
                finally
                {
                    isProcessing = false;
                }
            }
        }

        private DateTime lastClearTime = DateTime.MinValue;
        private readonly object lock_ = new object(), lockClear = new object();
        private bool isProcessing = false;

        static SysLogDevice()
        {
            Current = new SysLogDevice();
            // Runs after the LogSpan property initializer, so a positive DiagnosticLogDepth
            // replaces the 365-day default.
            SetLogSpan();
        }

        internal static TimeSpan LogSpan { get; private set; } = TimeSpan.FromDays(365);

        public static void SetLogSpan()
        {
            try
            {
                if (ServerVariables.Factory.DiagnosticLogDepth > 0)
                    LogSpan = TimeSpan.FromDays(ServerVariables.Factory.DiagnosticLogDepth);
            }
            catch { }
        }

        public static SysLogDevice Current { get; }

        private bool TimeToCleanup()
        {
            var across = DateTime.Now - lastClearTime;
            return across.TotalHours > 1;
        }

    }
}
