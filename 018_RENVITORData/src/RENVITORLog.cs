/*
 * Delivers log entries as events. Append wraps the message, exception, category and type in
 * RENVITORLogEventArgs and raises Added on the caller's thread. The RENVITORLogTools extensions
 * let an exception log itself with a fixed type. Nothing is stored, so with IsEnabled false or no
 * subscribers an entry is dropped.
 */
using System;

namespace RENVITOR.Data
{
    public class RENVITORLogEventArgs : EventArgs
    {
        public RENVITORLogEventArgs(string message, Exception exception, RENVITORLogCategory category, RENVITORLogType type)
        {
            Message = message;
            Category = category;
            Type = type;
            Exception = exception;
        }

        public RENVITORLogType Type { get; }

        public RENVITORLogCategory Category { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public class RENVITORLog
    {
        public bool IsEnabled { get; set; } = true;

        public void Append(string message, Exception exception = null, RENVITORLogCategory category = RENVITORLogCategory.Server, RENVITORLogType type = RENVITORLogType.Info)
        {
            // Both checks must pass; an entry appended while disabled is lost, not queued for
            // later.
            if (IsEnabled && this.Added != null)
            {
                this.Added(this, new RENVITORLogEventArgs(message, exception, category, type));
            }
        }

        public event RENVITORLogEventHandler Added;
    }

    public static class RENVITORLogTools
    {
        /// <summary>
        /// Does nothing when log is null; the category defaults to Error.
        /// </summary>
        public static void ErrorToLog(this Exception exception, RENVITORLog log, RENVITORLogCategory category = RENVITORLogCategory.Error, string message = null)
            => log?.Append(message, exception, category, RENVITORLogType.Error);

        public static void WarningToLog(this Exception exception, RENVITORLog log, RENVITORLogCategory category, string message = null)
            => log?.Append(message, exception, category, RENVITORLogType.Warning);

        /// <summary>
        /// The message becomes "Device: " followed by the id, logged under the Device category with
        /// Error type.
        /// </summary>
        public static void DeviceErrorToLog(this Exception exception, RENVITORLog log, string id)
            => log?.Append("Device: " + id, exception, RENVITORLogCategory.Device, RENVITORLogType.Error);
    }
}
