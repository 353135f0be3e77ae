using Modbus.Device;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// A reader that executes over a Modbus master and reports its result through the Result event.
    /// </summary>
    public interface ICustomReader<Tc, Tr>
        where Tc : IExecutionContext
        where Tr : IExecutionResult
    {
        event ReaderResultEventHandler Result;

        ExecutionState Execute(byte slaveAddress, IExecutionContext context, ModbusMaster master);

        ExecutionState Execute(byte slaveAddress, Tc context, ModbusMaster master);

        int Priority { get; set; }
    }
}
