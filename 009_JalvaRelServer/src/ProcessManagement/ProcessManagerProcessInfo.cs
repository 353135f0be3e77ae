/*
 * One scheduled entry with its arguments, repeat interval and running flag. LastCall stays
 * MinValue until the first launch, so IsReady is true at once. After that it is true once the
 * Stopwatch exceeds Interval; with a 5 s interval, 6 s elapsed means ready.
 */
using System;
using System.Diagnostics;

namespace JalvaRel.Server.ProcessManagement
{
    public class ProcessManagerProcessInfo<T>
    {
        public Stopwatch Stopwatch { get; } = new Stopwatch();

        public DateTime LastCall = DateTime.MinValue;

        public ProcessManagerProcessInfo(TimeSpan interval, T arguments)
        {
            Arguments = arguments;
            Interval = interval;

            Stopwatch.Start();
        }

        public TimeSpan Interval { get; set; }

        public bool IsRunning { get; set; }

        public T Arguments { get; set; }

        public bool IsReady
        {
            get
            {
                return Stopwatch.Elapsed > Interval || LastCall == DateTime.MinValue;
            }
        }
    }
}
