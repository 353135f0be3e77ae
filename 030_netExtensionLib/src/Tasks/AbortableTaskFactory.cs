using System;
using System.Threading;
using System.Threading.Tasks;

namespace netExtensionLib.Tasks
{
    /// <summary>
    /// Starts work items that can be dropped together: AbortAll cancels every item started so far that
    /// has not begun to run (running ones finish).
    /// </summary>
    public class AbortableTaskFactory
    {
        private CancellationTokenSource _source = new CancellationTokenSource();
        private readonly object _lock = new object();

        public Task StartNew(Action<object> action, object state)
        {
            CancellationToken token;
            lock (_lock)
                token = _source.Token;
            return Task.Factory.StartNew(action, state, token);
        }

        public void AbortAll()
        {
            CancellationTokenSource old;
            lock (_lock)
            {
                old = _source;
                _source = new CancellationTokenSource();
            }
            old.Cancel();
        }
    }
}
