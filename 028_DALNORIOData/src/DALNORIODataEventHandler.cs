/*
 * Delegate type for events that pass DALNORIODataEventArgs to their handlers.
 */
namespace DALNORIO.Data
{
    public delegate void DALNORIODataEventHandler(object sender, DALNORIODataEventArgs e);
}
