using JalvaRel.IO.Core;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Интерфейс для определения методов постобработки
    /// </summary>
    public interface IPostProcessor
    {
        /// <summary>
        /// Receives the execution result together with the device it belongs to.
        /// </summary>
        void Execute(IExecutionResult result, DeviceInfo device);
    }
}
