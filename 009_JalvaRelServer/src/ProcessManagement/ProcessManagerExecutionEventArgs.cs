/*
 * Event data for one entry run: the entry itself and the length of the group array it was launched
 * with, which is the count of entries in its parallel group.
 */
using System;

namespace JalvaRel.Server.ProcessManagement
{
    public class ProcessManagerExecutionEventArgs<T> : EventArgs
    {
        public ProcessManagerExecutionEventArgs(ProcessManagerProcessInfo<T> process, int processesInParallelGroup)
        {
            Process = process;
            ProcessesInParallelGroup = processesInParallelGroup;
        }

        public ProcessManagerProcessInfo<T> Process { get; }

        public int ProcessesInParallelGroup { get; }
    }
}
