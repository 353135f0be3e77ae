/*
 * Process-wide flag, guarded by one lock, that marks exclusive use as requested for ten seconds
 * after the latest request. RequestMonopolyUsage restarts the stopwatch and StopMonopolyUsage ends
 * the request at once.
 */
using System;
using System.Diagnostics;

namespace Privilix.Portable
{
    /// <summary>
    /// Семафор таймера для Portable
    /// </summary>
    public static class UsbSemaphore
    {
        private static Object WatchdogLock { get; } = new object();
        /// <summary>
        /// Таймер
        /// </summary>
        private static Stopwatch Watchdog { get; } = new Stopwatch();

        /// <summary>
        /// Запрос на монопольное использование
        /// </summary>
        public static void RequestMonopolyUsage()
        {
            lock (WatchdogLock)
            {
                Watchdog.Restart();
            }
        }

        public static void StopMonopolyUsage()
        {
            lock (WatchdogLock)
            {
                Watchdog.Stop();
            }
        }


        public static Boolean IsMonopolyUsageRequested()
        {
            lock (WatchdogLock)
            {
                // The flag is true only while the stopwatch runs and less than ten seconds have
                // passed: a request made 9.5 s ago still counts, one made 10 s ago does not.
                return Watchdog.IsRunning && (Watchdog.Elapsed.TotalSeconds < 10);
            }
        }

    }
}
