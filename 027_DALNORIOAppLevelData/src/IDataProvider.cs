using System.Threading.Tasks;

namespace DALNORIO.AppLevel.Data
{
    /// <summary>
    /// Source of sensor data items (e.g. an MQTT subscription).
    /// </summary>
    public interface IDataProvider
    {
        event DataReceivedEventHandler DataReceived;

        Task Start();

        Task Stop();
    }
}
