/*
 * Area a log entry belongs to: server, device, dataset or communication.
 */
namespace DALNORIO.Data
{
    public enum DALNORIOLogCategory
    {
        Server = 0,
        Device = 1,
        Dataset = 2,
        Communication = 3,
    }
}
