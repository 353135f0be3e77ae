/*
 * Contract that processes an execution result together with a device.
 */
using JalvaRel.IO.Core;

namespace JalvaRel.Server.DB
{
    public interface IPostProcessor
    {
        void Execute(IExecutionResult result, DeviceInfo device);
    }
}
