using JalvaRel.IO;
using Modbus.Device;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// Reports the progress of a single measurement and can abort it.
    /// </summary>
    public interface IDeviceSingleProgress
    {
        //Касса для отображения прогресса отображения прогресса 
        MeasureProgressInfo GetProgressInfo(IDeviceConnection connection, ModbusMaster master);

        //Прервать измерение
        void Abort(IDeviceConnection connection);
    }
}
