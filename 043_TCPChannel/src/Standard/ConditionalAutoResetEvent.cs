using System;
using System.Diagnostics;
using System.Threading;

namespace TCPChannel.Standard
{
    /// <summary>
    /// Auto-reset event whose Wait returns as soon as a condition holds: the condition is checked
    /// before waiting and after every Set, until the timeout runs out.
    /// </summary>
    public class ConditionalAutoResetEvent : IDisposable
    {
        private readonly AutoResetEvent _event = new AutoResetEvent(false);

        public void Set()
        {
            _event.Set();
        }

        public bool Wait(Func<bool> condition, int msTimeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                if (condition()) return true;
                var left = msTimeout - (int)watch.ElapsedMilliseconds;
                if (left <= 0) return false;
                _event.WaitOne(left);
            }
        }

        public void Dispose()
        {
            _event.Dispose();
        }
    }
}
