/*
 * Severity of a log entry, from Info (0) up to Error (2).
 */
namespace DALNORIO.Data
{
    public enum DALNORIOLogType
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }
}
