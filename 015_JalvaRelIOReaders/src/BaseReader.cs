/*
 * Base for Modbus readers typed by context and result. The untyped Execute casts its context to Tc
 * and hands it to the abstract typed Execute that subclasses implement. Errors and results reach
 * subscribers as events through OnError and OnResult.
 */
using Modbus.Device;
using JalvaRel.IO.Core;

namespace JalvaRel.IO.Readers
{
    public abstract class BaseReader<Tc, Tr> : ICustomReader<Tc, Tr>
        where Tc : IExecutionContext
        where Tr : IExecutionResult
    {
        #region События

        public event ReaderErrorEventHandler Error;
        internal virtual void OnError(System.Exception exc)
        {
            // With no subscribers, the error is dropped silently.
            Error?.Invoke(this, new ReaderErrorEventArgs(exc));
        }
        #endregion

        #region Реализации интерфейса ICustomReader
        public ExecutionState Execute(byte slaveAddress, IExecutionContext context, ModbusMaster master)
        {
            // A context of any other type makes this cast throw InvalidCastException.
            return Execute(slaveAddress, (Tc)context, master);
        }

        public event ReaderResultEventHandler Result;

        public virtual void OnResult(IExecutionResult result)
        {
            Result?.Invoke(this, new ReaderResultEventArgs(result));
        }

        #endregion

        #region Реализации интерфейса ICustomReader<Tc, Tr>
        /// <summary>
        /// Subclasses perform the actual read here with the given master.
        /// </summary>
        public abstract ExecutionState Execute(byte slaveAddress, Tc context, ModbusMaster master);

        private int _priority;
        public int Priority { get => _priority; set { _priority = value; } }
        #endregion
    }
}
