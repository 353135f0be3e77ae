/*
 * Declares the handler signature for server log events and two enums that classify entries by
 * group and by type.
 */
using JalvaRel.Server;
using JalvaRel.Server.DB;
namespace JalvaRel.Server
{
    public delegate void ServerLogEventHandler(object sender, ServerLogEventArgs e);

    // ReSharper disable once InconsistentNaming
    public enum ServerLogGroup
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered.
        /// </summary>
        Message = 0,
        Error = 1
    }

    // ReSharper disable once InconsistentNaming
    public enum ServerLogType
    {
        DataRead = 0,
        Commands = 1,
        DataWrite = 2,
        Functions = 3,
        Other = 4,
        Time = 5,
        Diagnostic = 6,
        DeviceReadLock = 7,
        DTS = 8,
        DataDecimation = 9,
    }
}
