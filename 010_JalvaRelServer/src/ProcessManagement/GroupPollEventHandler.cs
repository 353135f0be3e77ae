/*
 * Event handler type that carries GroupPollEventArgs of T.
 */
namespace JalvaRel.Server.ProcessManagement
{
    public delegate void GroupPollEventHandler<T>(object sender, GroupPollEventArgs<T> e);
}
