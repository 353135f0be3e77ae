/*
 * Declares a contract for running a delegate with arguments on the main thread.
 */
using System;

namespace JalvaRel.CommonObjects
{
    public interface ISyncDispatcher
    {
        void RunInMainThread(Delegate method, params object[] parameters);
    }
}
