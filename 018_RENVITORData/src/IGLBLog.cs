/*
 * Describes logging: Append records a message and an exception under a category and a severity
 * type. The delegate gives the event signature for handlers that receive RENVITORLogEventArgs.
 */
using System;

namespace RENVITOR.Data
{
    public delegate void RENVITORLogEventHandler(object sender, RENVITORLogEventArgs e);
    public interface IGLBLog
    {
        void Append(string message, Exception exception, RENVITORLogCategory category, RENVITORLogType type);
    }

    public enum RENVITORLogCategory
    {
        Server,
        Device,
        Dataset,
        Communication,
        Error
    }

    public enum RENVITORLogType
    {
        Info,
        Warning,
        Error
    }
}
