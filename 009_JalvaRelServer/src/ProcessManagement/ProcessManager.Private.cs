/*
 * Runs recurring entries on a background loop. On each pass it removes entries last started more
 * than MaxProcessRunTime ago. It then picks ready, idle entries whose parallel key no running
 * entry holds, groups them by key and runs each group one entry at a time on a pool task. The
 * initializer delegate fills or refreshes the shared list before each batch and whenever the list
 * is empty. Work is delivered through the Execution event, and exceptions go to the Error event
 * instead of escaping. The join helpers do the key exclusion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRel.Server.ProcessManagement
{
    /// <summary>
    /// Full outer joins take keys from both sides, so unmatched items on either side still produce
    /// results.
    /// </summary>
    internal static class LinqJoinExtensions
    {
        internal static IEnumerable<TResult> FullOuterGroupJoin<TA, TB, TKey, TResult>(
            this IEnumerable<TA> a, IEnumerable<TB> b,
            Func<TA, TKey> selectKeyA, Func<TB, TKey> selectKeyB,
            Func<IEnumerable<TA>, IEnumerable<TB>, TKey, TResult> projection,
            IEqualityComparer<TKey> cmp = null)
        {
            // One comparer builds both lookups and the key set, so keys are matched the same way
            // everywhere.
            cmp = cmp ?? EqualityComparer<TKey>.Default;
            var alookup = a.ToLookup(selectKeyA, cmp);
            var blookup = b.ToLookup(selectKeyB, cmp);

            // Keys from both sides are deduplicated: a keys {1,2} and b keys {2,3} give {1,2,3}.
            var keys = new HashSet<TKey>(alookup.Select(p => p.Key), cmp);
            keys.UnionWith(blookup.Select(p => p.Key));

            // The query is lazy. The lookup indexer returns an empty sequence for a missing key,
            // so the projection gets empty groups, never null.
            var join = from key in keys
                       let xa = alookup[key]
                       let xb = blookup[key]
                       select projection(xa, xb, key);

            return join;
        }

        /// <summary>
        /// Produces every a/b pair per key. A missing side becomes defaultA or defaultB, so a key
        /// with two a items and no b yields two results whose b is defaultB.
        /// </summary>
        internal static IEnumerable<TResult> FullOuterJoin<TA, TB, TKey, TResult>(
            this IEnumerable<TA> a, IEnumerable<TB> b,
            Func<TA, TKey> selectKeyA, Func<TB, TKey> selectKeyB,
            Func<TA, TB, TKey, TResult> projection,
            TA defaultA = default(TA), TB defaultB = default(TB),
            IEqualityComparer<TKey> cmp = null)
        {
            cmp = cmp ?? EqualityComparer<TKey>.Default;
            var alookup = a.ToLookup(selectKeyA, cmp);
            var blookup = b.ToLookup(selectKeyB, cmp);

            var keys = new HashSet<TKey>(alookup.Select(p => p.Key), cmp);
            keys.UnionWith(blookup.Select(p => p.Key));

            var join = from key in keys
                       from xa in alookup[key].DefaultIfEmpty(defaultA)
                       from xb in blookup[key].DefaultIfEmpty(defaultB)
                       select projection(xa, xb, key);

            return join;
        }
    }

    public class ProcessManager<T> : IDisposable where T : class
    {
        /// <summary>
        /// Read by the loop on every pass. Stop and Dispose set it, and Start clears it.
        /// </summary>
        private bool _isAborted = false;
        /// <summary>
        /// Pause in milliseconds after every pass; the default is 1000.
        /// </summary>
        private int _timerInterval;
        private Thread _mainThread;
        private readonly Func<T, string> _parallelKeySelector;
        /// <summary>
        /// Receives the live list, so it changes entries in place.
        /// </summary>
        private Action<List<ProcessManagerProcessInfo<T>>> _processListInitializer;

        /// <summary>
        /// Used by CheckExpired; the default is three hours.
        /// </summary>
        public TimeSpan MaxProcessRunTime { get; set; } = TimeSpan.FromHours(3);

        private readonly List<ProcessManagerProcessInfo<T>> _processes = new List<ProcessManagerProcessInfo<T>>();

        public ProcessManager(Func<T, string> parallelKeySelector, Action<List<ProcessManagerProcessInfo<T>>> processListInitializer, int timerInterval = 1000)
        {
            _processListInitializer = processListInitializer;
            _parallelKeySelector = parallelKeySelector;
            _timerInterval = timerInterval;
        }

        /// <summary>
        /// Sets the flag, then interrupts and aborts the loop thread, swallowing any exception.
        /// Group tasks that have already started are not touched.
        /// </summary>
        public void Stop()
        {
            _isAborted = true;

            if (_mainThread != null)
            {
                try
                {
                    _mainThread.Interrupt();
                    _mainThread.Abort();
                }
                catch { }
            }
        }

        /// <summary>
        /// Each call creates a new background thread, which does not keep the process alive.
        /// </summary>
        public void Start()
        {
            _isAborted = false;

            _mainThread = new Thread(MainThread) { IsBackground = true };
            _mainThread.Start();
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public IEnumerable<ProcessManagerProcessInfo<T>> Processes => _processes;

        private void InitializeProcessList()
        {
            try
            {
                _processListInitializer(_processes);
            }
            catch (Exception ex)
            {
                // Initializer failures are reported but do not stop the loop.
                OnError(ex);

            }
        }

        private void CheckExpired()
        {
            try
            {
                // With the three-hour default, a LastCall of 09:00 checked at 12:30 is 3.5 h old,
                // so the entry is removed. MinValue means the entry was never started, and it is
                // kept.
                var now = DateTime.Now;
                List<ProcessManagerProcessInfo<T>> expiredProccesses = null;

                for (int i = 0; i < _processes.Count; i++)
                {
                    var p = _processes[i];

                    if (p.LastCall != DateTime.MinValue && now - p.LastCall > MaxProcessRunTime)
                    {
                        // Removals are collected first so that removing items does not disturb the
                        // indexed loop.
                        if(expiredProccesses == null)
                            expiredProccesses = new List<ProcessManagerProcessInfo<T>>();

                        expiredProccesses.Add(p);
                    }
                }

                if (expiredProccesses != null)
                    foreach (var p in expiredProccesses)
                        _processes.Remove(p);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        private void MainThread()
        {
            while (!_isAborted)
            {
                try
                {
                    CheckExpired();

                    // Keys of entries currently marked running. Entries with null Arguments are
                    // skipped because the key selector reads Arguments.
                    var occupied = _processes.Where(p => p.Arguments != null && p.IsRunning).Select(r => _parallelKeySelector(r.Arguments)).Distinct();
                    // Keeps ready, idle entries whose key matches no running key. If key "A" is
                    // running and candidates have keys A and B, only the B candidate remains. Rows
                    // with a null come from keys that are only running and are dropped.
                    var toRun = _processes.Where(p => p.Arguments != null && p.IsRunning == false && p.IsReady).FullOuterJoin(occupied, a => _parallelKeySelector(a.Arguments), b => b, (a, b, id) => new { a, b }).Where(q => q.a != null && q.b == null).Select(i => i.a).ToArray();

                    if (toRun.Length > 0)
                    {
                        // These run only when a batch is pending. toRun was computed before the
                        // initializer ran, so entries it adds wait for the next pass.
                        OnMainThreadCallback();

                        InitializeProcessList();

                        // One timestamp is shared by the whole batch.
                        var now = DateTime.Now;

                        // Different keys run in parallel on separate tasks, and entries that share
                        // a key run in sequence inside one task.
                        foreach (var group in toRun.GroupBy(g => _parallelKeySelector(g.Arguments)))
                        {
                            var state = group.ToArray();

                            for (int i = 0; i < state.Length; i++)
                            {
                                // Entries are marked before their task starts, so the next pass
                                // sees the key as occupied. Restart resets the clock that IsReady
                                // compares with Interval.
                                state[i].Stopwatch.Restart();
                                state[i].IsRunning = true;
                                state[i].LastCall = now;
                            }

                            // The array is passed as the task state, and GroupThread casts it
                            // back.
                            Task.Factory.StartNew(GroupThread, state);
                        }
                    }
                    else if (_processes.Count == 0)
                    {
                        // While the list stays empty, the initializer is called on every pass.
                        InitializeProcessList();
                    }

                    // The finally block still runs, so every pass sleeps, including after an
                    // error.
                    continue;
                }
                catch(Exception ex)
                {
                    OnError(ex);
                }
                finally
                {
                    Thread.Sleep(_timerInterval);
                }
            }
        }

        /// <summary>
        /// Сортировочный делегат для упорядочивания исполнения процессов в несколько потоков.
        /// </summary>
        public Func<ProcessManagerProcessInfo<T>, int> ProcessSortCallback { get; set; }

        /// <summary>
        /// Raised on the group's pool task, not on the loop thread.
        /// </summary>
        public event GroupPollEventHandler<T> GroupPollingStarted;

        protected virtual void OnGroupPollingStarted(ProcessManagerProcessInfo<T>[] group)
        {
            GroupPollingStarted?.Invoke(this, new GroupPollEventArgs<T>(group));
        }


        public event GroupPollEventHandler<T> GroupPollingFinished;

        protected virtual void OnGroupPollingFinished(ProcessManagerProcessInfo<T>[] group)
        {
            GroupPollingFinished?.Invoke(this, new GroupPollEventArgs<T>(group));
        }

        /// <summary>
        /// Тред параллельной группы.
        /// </summary>
        /// <param name="state"></param>
        private void GroupThread(object state)
        {
            try
            {
                // A state that is not an array, or an empty array, returns without raising any
                // event.
                var processes = state as ProcessManagerProcessInfo<T>[];

                if (processes == null)
                    return;

                if (processes.Length == 0)
                    return;

                OnGroupPollingStarted(processes);

                // Опционально сортируем группу по заданому критерию, если задан сортировочный делегат.
                if (ProcessSortCallback != null)
                    foreach (var obj in processes.OrderBy(ProcessSortCallback))
                        SingleProcess(obj, processes.Length);
                else
                    // Иначе просто запускаем итерацию.
                    for (int i = 0; i < processes.Length; i++)
                        SingleProcess(processes[i], processes.Length);

                // Skipped if the started handler or the sort callback throws. Failures of a single
                // entry are caught in SingleProcess.
                OnGroupPollingFinished(processes);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Обертка вызова конкретного процесса.
        /// </summary>
        /// <param name="process"></param>
        /// <param name="processesInParallelGroup"></param>
        private void SingleProcess(ProcessManagerProcessInfo<T> process, int processesInParallelGroup)
        {
            try
            {
                OnExecution(process, processesInParallelGroup);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
            finally
            {
                // Runs even when the handler throws, so the key is freed. The entry becomes ready
                // again only after Interval, because its Stopwatch was restarted at launch.
                process.IsRunning = false;
            }
        }


        /// <summary>
        /// Raised on the loop thread before each batch is marked.
        /// </summary>
        public event EventHandler MainThreadCallback;

        protected virtual void OnMainThreadCallback()
        {
            MainThreadCallback?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The handler does the actual work for one entry, on a pool task.
        /// </summary>
        public event ProcessManagerExecutionEventHandler<T> Execution;

        protected virtual void OnExecution(ProcessManagerProcessInfo<T> process, int processesInParallelGroup)
        {
            Execution?.Invoke(this, new ProcessManagerExecutionEventArgs<T>(process, processesInParallelGroup));
        }

        public event ProcessManagerErrorEventHandler Error;

        /// <summary>
        /// Can be called at the same time from the loop thread and from several group tasks.
        /// </summary>
        protected virtual void OnError(Exception exception)
        {
            Error?.Invoke(this, new ProcessManagerErrorEventArgs(exception));
        }

        /// <summary>
        /// Sets the flag and interrupts the loop thread, but does not call Abort as Stop does.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _isAborted = true;
                _mainThread.Interrupt();
            }
            catch { }
        }
    }
}
