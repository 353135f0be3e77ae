using System;
using DALNORIO.AppLevel.Data.Stack;

namespace DALNORIO.AppLevel.Data
{
    /// <summary>
    /// One data item of a sensor that a provider hands on: its kind, time, sensor and bytes.
    /// </summary>
    public interface IProviderData
    {
        string DataType { get; }
        DateTime Time { get; }
        SensorId Id { get; }
        byte[] Content { get; }
    }
}
