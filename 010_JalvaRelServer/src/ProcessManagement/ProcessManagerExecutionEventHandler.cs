/*
 * Event handler type that carries ProcessManagerExecutionEventArgs of T.
 */
namespace JalvaRel.Server.ProcessManagement
{
    public delegate void ProcessManagerExecutionEventHandler<T>(object sender, ProcessManagerExecutionEventArgs<T> e);
}
