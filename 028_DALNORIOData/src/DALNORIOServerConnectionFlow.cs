/*
 * Delegate type for handlers that receive a server connection's raw bytes.
 */
namespace DALNORIO.Data
{
    public delegate void DALNORIOServerConnectionFlow(object sender, byte[] rawData);
}
