/*
 * Event data carrying the array of entries that run together in one parallel group.
 */
using System;

namespace JalvaRel.Server.ProcessManagement
{
    public class GroupPollEventArgs<T> : EventArgs
    {
        public GroupPollEventArgs(ProcessManagerProcessInfo<T>[] group)
        {
            Group = group;
        }

        public ProcessManagerProcessInfo<T>[] Group { get; }
    }
}
