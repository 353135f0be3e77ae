/*
 * Runs a callback on a background thread and waits up to a time limit for it to finish; Run
 * returns true when the callback ended in time, even by throwing, since the exception is logged
 * and the handle is still set. On timeout the thread is interrupted, which in .NET takes effect
 * only when it blocks in a wait, sleep or join, so a busy callback keeps running.
 */
using System;
using System.Threading;

namespace JalvaRel.Server
{
    public class TimeoutExecution : IDisposable
    {
        /// <summary>
        /// Set once by the worker thread when the callback ends, and awaited by Run.
        /// </summary>
        private readonly AutoResetEvent _handle = new AutoResetEvent(false);
        private readonly object _lock = new object();
        private WaitCallback _callback;
        private bool _isDisposed;

        public TimeoutExecution(WaitCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Any exception yields false; the instance is disposed as soon as the wait ends, possibly
        /// while the callback still runs.
        /// </summary>
        public static bool Run(WaitCallback callback, object state, TimeSpan maxruntime)
        {
            try
            {
                using (var te = new TimeoutExecution(callback))
                {
                    return te.Run(state, maxruntime);
                }
            }
            catch
            {
                return false;
            }
        }

        public bool Run(object state, TimeSpan maxruntime)
        {
            try
            {
                var th = new Thread(Run)
                {
                    IsBackground = true
                };
                th.Start(state);

                var res = _handle.WaitOne(maxruntime);

                if (th.IsAlive)
                {
                    // Also reached when the wait succeeded but the thread has not yet left its
                    // finally block.
                    TryAbotr(th);
                }

                return res;
            }
            catch(Exception exc)
            {
                OutDebugMessage(exc);
                return false;
            }
        }

        private static void TryAbotr(Thread thread)
        {
            try
            {
                thread?.Interrupt();
            }
            catch
            {

            }
        }

        private void Run(object state)
        {
            try
            {
                _callback(state);
            }
            catch(Exception exc)
            {
                OutDebugMessage(exc);
            }
            finally
            {
                SetHandle();
            }
        }

        /// <summary>
        /// The lock shared with Dispose and the disposed flag keep a late-finishing callback from
        /// setting a handle that Dispose has already released.
        /// </summary>
        private void SetHandle()
        {
            try
            {
                lock (_lock)
                {
                    if (!_isDisposed)
                    {
                        _handle.Set();
                    }
                }
            }
            catch(Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        private void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance?.Write($"Timeout execution: {exc}", ServerLogType.DataRead, ServerLogGroup.Error);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    _callback = null;
                    _handle.Dispose();
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
                finally
                {
                    // Set in finally so SetHandle stops touching the handle even if disposing it
                    // threw.
                    _isDisposed = true;
                }
            }
        }
    }
}
